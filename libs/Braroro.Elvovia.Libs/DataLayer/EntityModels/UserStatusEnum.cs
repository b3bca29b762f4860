namespace Braroro.Elvovia.TC.Libs.DataLayer.EntityModels
{
    /// <summary>
    /// Values of user_status.user_status_id.
    /// </summary>
    public enum UserStatusEnum
    {
        Available = 1,
        Unavailable = 2,
        Offline = 3
    }
}
