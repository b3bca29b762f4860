namespace Braroro.Elvovia.TC.Libs.DataModels.WorkflowManager
{
    /// <summary>
    /// A user whose status is to change.
    /// </summary>
    public class UserStatus
    {
        public int UserId { get; set; }
    }
}
