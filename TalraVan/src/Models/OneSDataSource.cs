/*
 * Serializable description of one connection, which points either at a database file (Path) or at
 * a server plus a database name, with an optional user and password. IsEquals and IsConfigured
 * both branch on SourceType and look only at the location members that the type uses.
 * BuildSyncConnectionText renders the same choice as text. TestDataSourceResult carries a status
 * and an error message.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TalraVan.Models {
    [DataContract]
    public class OneSDataSources {
        [DataMember(EmitDefaultValue = false)]
        public List<OneSDataSource> DataSources { get; set; }

        public OneSDataSources() {
            DataSources = new List<OneSDataSource>();
        }
    }

    [DataContract]
    public class OneSDataSource {
        [DataMember(EmitDefaultValue = false)]
        public string Id { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Name { get; set; }
        /// <summary>
        /// Written even at the enum's default value, unlike the members marked EmitDefaultValue =
        /// false.
        /// </summary>
        [DataMember(EmitDefaultValue = true)]
        public OneSDataSourceType SourceType { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string DatabaseFile { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string DatabaseServer { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string DatabaseName { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string User { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Password { get; set; }

        /// <summary>
        /// A false value is left out of the output and reads back as false.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool ConnectionOnline { get; set; }

        /// <summary>
        /// Uses String.Equals, which is ordinal and case-sensitive and treats null and "" as
        /// different. Id and ConnectionOnline are ignored, and so are the location members of the
        /// type not in use: two Path sources with different DatabaseServer values still match.
        /// </summary>
        public bool IsEquals(OneSDataSource other) {
            if (other == null)
                return false;
            if (!String.Equals(this.Name, other.Name))
                return false;
            if (this.SourceType != other.SourceType)
                return false;
            if (this.SourceType == OneSDataSourceType.Path) {
                if (!String.Equals(this.DatabaseFile, other.DatabaseFile))
                    return false;
            } else {
                if (!String.Equals(this.DatabaseServer, other.DatabaseServer))
                    return false;
                if (!String.Equals(this.DatabaseName, other.DatabaseName))
                    return false;
            }
            if (!String.Equals(this.User, other.User))
                return false;
            if (!String.Equals(this.Password, other.Password))
                return false;
            return true;
        }

        /// <summary>
        /// Null input gives false, because dataSource?.SourceType is then null and matches neither
        /// branch. Whitespace-only values count as unset, and any type other than Path or Server is
        /// never configured.
        /// </summary>
        public static bool IsConfigured(OneSDataSource dataSource) {
            if (dataSource?.SourceType == OneSDataSourceType.Path) {
                return !string.IsNullOrWhiteSpace(dataSource.DatabaseFile);
            } else if (dataSource?.SourceType == OneSDataSourceType.Server) {
                return !string.IsNullOrWhiteSpace(dataSource.DatabaseServer) &&
                    !string.IsNullOrWhiteSpace(dataSource.DatabaseName);
            } else
                return false;
        }

        /// <summary>
        /// Any non-Path type takes the server form. Example: server "srv", database "db", user "u"
        /// and singleLine true give "Database server: srv\db, User: u"; with singleLine false the
        /// user line follows \r\n. The password is never included.
        /// </summary>
        public string BuildSyncConnectionText(bool singleLine = false) {
            string result = (SourceType == OneSDataSourceType.Path ? "Database: " + this.DatabaseFile : "Database server: " + this.DatabaseServer + "\\" + this.DatabaseName);
            if (!String.IsNullOrEmpty(this.User))
                result += (singleLine ? ", " : "\r\n") + "User: " + this.User;
            return result;
        }

    }

    [DataContract]
    public class TestDataSourceResult {
        /// <summary>
        /// With EmitDefaultValue = false, the enum's default value is left out of the output.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public TestDataSourceStatus Status { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string ErrorMessage { get; set; }
    }
}
