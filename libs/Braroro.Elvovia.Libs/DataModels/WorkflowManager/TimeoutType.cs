/*
 * Distinguishes the reaction deadline from the completion deadline; Reaction is 0.
 */
namespace Braroro.Elvovia.TC.Libs.DataModels.WorkflowManager
{
    public enum TimeoutType
    {
        Reaction,
        Completion
    }
}
