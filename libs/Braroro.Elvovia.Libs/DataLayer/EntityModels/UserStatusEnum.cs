namespace Braroro.Elvovia.TC.Libs.DataLayer.EntityModels
{
    /// <summary>
    /// Values of user_status.user_status_id (1 is Available).
    /// </summary>
    public enum UserStatusEnum
    {
        Unavailable = 2,
        Offline = 3
    }
}
