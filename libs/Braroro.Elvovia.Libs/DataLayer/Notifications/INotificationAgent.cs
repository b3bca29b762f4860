/*
 * Contract for looking up a user's full name by numeric id.
 */
namespace Braroro.Elvovia.TC.Libs.DataLayer.Notifications
{
    public interface INotificationAgent
    {
        string GetFullname(int userId);
    }
}
