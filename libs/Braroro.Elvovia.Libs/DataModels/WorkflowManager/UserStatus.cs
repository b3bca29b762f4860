using System;

namespace Braroro.Elvovia.TC.Libs.DataModels.WorkflowManager
{
    public class UserStatus
    {
        public int UserId { get; set; }

        public int UserStatusId { get; set; }

        public DateTime? ExpirationTime { get; set; }
    }
}
