using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace TalraVan.Models
{
    /// <summary>
    /// Role import settings with the same progress fields as the user import record, including the
    /// same default-value rules.
    /// </summary>
    [DataContract]
    public class ADRolesIntegrationInfo
    {
        [DataMember(EmitDefaultValue = false)]
        public string LdapPath { get; set; }
        /// <summary>
        /// localhost\\{UserName} or {Domain}\\{UserName}
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string UserName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public ADExceptionRule[] ExceptionRules { get; set; }

        /// ==========================
        /// Progress and other info
        /// ==========================
        [DataMember(EmitDefaultValue = false)]
        [JsonIgnore]
        public bool InProgress { get; set; }
        /// <summary>
        /// Total and Completed give the progress; both are left out while zero.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int Total { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int Completed { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public DateTime? StartingDate { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Message { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int SecondsElapsed { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public bool CancelRequest { get; set; }

        /// <summary>
        /// Set when the service refused to edit roles on the current plan.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool BlockedRoles { get; set; }

        // Work queues of a running import (roles to create, roles to change); created on first
        // use because a data contract deserializer runs no initializers, and never serialized.
        private System.Collections.Concurrent.ConcurrentQueue<DataContract.SyncOrgRoleInfo> _createQueue, _updateQueue;
        [JsonIgnore]
        public System.Collections.Concurrent.ConcurrentQueue<DataContract.SyncOrgRoleInfo> CreateQueue => _createQueue ?? (_createQueue = new System.Collections.Concurrent.ConcurrentQueue<DataContract.SyncOrgRoleInfo>());
        [JsonIgnore]
        public System.Collections.Concurrent.ConcurrentQueue<DataContract.SyncOrgRoleInfo> UpdateQueue => _updateQueue ?? (_updateQueue = new System.Collections.Concurrent.ConcurrentQueue<DataContract.SyncOrgRoleInfo>());
    }
}
