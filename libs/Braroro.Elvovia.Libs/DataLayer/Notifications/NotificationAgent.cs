/*
 * Looks up a user's full name in the users table, using a new PostgreSQL connection for each call.
 */
using Dapper;
using Npgsql;

namespace Braroro.Elvovia.TC.Libs.DataLayer.Notifications
{
    public class NotificationAgent : INotificationAgent
    {
        private readonly string connectionString;

        public NotificationAgent(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Null when the user is not known.
        /// </summary>
        public string GetFullname(int userId)
        {
            using var connection = new NpgsqlConnection(this.connectionString);
            // Dapper opens the closed connection for this query. If several rows match, the first
            // one returned is used.
            return connection.QueryFirstOrDefault<string>("SELECT fullname FROM users WHERE user_id = @userId", new { userId });
        }
    }
}
