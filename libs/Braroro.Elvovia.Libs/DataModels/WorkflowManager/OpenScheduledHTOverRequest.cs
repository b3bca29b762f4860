namespace Braroro.Elvovia.TC.Libs.DataModels.WorkflowManager
{
    /// <summary>
    /// A handover or takeover request stored for a later time, as the JSON of its command.
    /// </summary>
    public class OpenScheduledHTOverRequest
    {
        public string ScheduledHTOverRequestJSON { get; set; }
    }
}
