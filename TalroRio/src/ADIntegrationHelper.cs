/*
 * Turns Active Directory users and groups, read through ADReader, into the service's member and
 * role records, and compares them with the current records to produce sync plans. For users, the
 * ADIntegrationInfo mappings pick normalized AD property values into OrgMember objects
 * (BuildADMembersList). BuildSyncUsersList then matches those to current members by email or
 * ExternalId and sorts each into Add, Change, Block or NoChange. BuildNonExceptionSyncUsers
 * finally applies the exception rules, which can demote a row to Block and later restore it from
 * SourceOperation. Roles follow the same path through BuildGroupsWithADMembers, BuildOrgRolesList,
 * BuildSyncRolesList, BuildNonExceptionSyncRoles and BuildSyncOrgRole. Several methods change the
 * objects passed in, such as member and role Ids, sync statuses and each rule's RegexCache.
 * Optional StringBuilder arguments collect a readable trace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TalroRio.ViewModel;
using TalraVan;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Utils;

namespace TalroRio
{
    /// <summary>
    /// Has no fields; all state lives in the arguments, and several methods change those arguments
    /// in place, so calling a builder twice on the same objects can give different results.
    /// </summary>
    internal static class ADIntegrationHelper
    {
        /// <summary>
        /// True only when mail, first name and last name mappings each name a property; middle
        /// name, native names, position and departments are optional. A null info gives false.
        /// </summary>
        public static bool CheckMappingIsSet(ADIntegrationInfo info)
        {
            if (info == null) return false;

            return IsPropMappingValid(info.MailMapping) &&
                   IsPropMappingValid(info.FirstNameMapping) &&
                   IsPropMappingValid(info.LastNameMapping);
        }

        /// <summary>
        /// A null mapping and a property name that is empty or only whitespace both count as unset.
        /// </summary>
        private static bool IsPropMappingValid(ADIntegrationMappingInfo propMapping)
        {
            return !string.IsNullOrWhiteSpace(propMapping?.PropertyName);
        }

        /// <summary>
        /// Passes the call straight to ADReader and adds no logic of its own.
        /// </summary>
        public static bool IsActiveDirectoryAvailable()
        {
            return ADReader.IsActiveDirectoryAvailable();
        }

        public static bool IsActiveDirectoryUser()
        {
            return ADReader.IsActiveDirectoryUser();
        }

        /// <summary>
        /// Returns the catalog columns minus those whose zero-based position is listed in
        /// WorkflowColumnIds, keeping their order. Example: Columns [A,B,C,D] with
        /// WorkflowColumnIds [1,3] gives [A,C]. The length of the result later limits how many
        /// department slots count in BuildADMember and BuildADSyncUser. A null catalog or null
        /// Columns gives null.
        /// </summary>
        public static string[] CalcDepartmentColumns(Catalog orgCatalog)
        {
            if (orgCatalog?.Columns == null) return null;

            // With no workflow columns, a new array is returned rather than the catalog's own
            // Columns, so a caller that edits the result leaves the catalog untouched.
            if (orgCatalog.WorkflowColumnIds == null || !orgCatalog.WorkflowColumnIds.Any())
                return new List<string>(orgCatalog.Columns).ToArray();

            // Each column is paired with its index so the filter goes by position and not by name;
            // two columns with the same name are kept or dropped independently.
            return orgCatalog.Columns.
                Select((m, i) => new { m, i }).
                Where(m => !orgCatalog.WorkflowColumnIds.Contains(m.i)).
                Select(m => m.m).ToArray();
        }

        /// <summary>
        /// Returns an empty array, never null, when users or integrationInfo is null. Otherwise it
        /// builds one member per AD user, in input order.
        /// </summary>
        public static OrgMember[] BuildADMembersList(List<ADReader.UserInfo> users, ADIntegrationInfo integrationInfo, string[] departmentColumns)
        {
            var result = new List<OrgMember>();

            if (users != null && integrationInfo != null)
            {
                result.AddRange(users.Select(m => BuildADMember(m, integrationInfo, departmentColumns)));
            }

            return result.ToArray();
        }

        /// <summary>
        /// ExternalId is the AD Guid as text, and the middle name is appended to the first name.
        /// The raw property dictionary is kept in ADProperties so that exception rules can later
        /// test properties that no mapping uses.
        /// </summary>
        private static OrgMember BuildADMember(ADReader.UserInfo member, ADIntegrationInfo integrationInfo,string[] departmentColumns)
        {
            var result = new OrgMember()
            {
                ExternalId = member.Guid.ToString(),
                IsActive = member.IsActive,
                Email = HackFixPelvatraMail(BuildMappedValue(member.Properties, integrationInfo.MailMapping)),
                FirstName = AppendMappedValue(BuildMappedValue(member.Properties, integrationInfo.FirstNameMapping), member.Properties, integrationInfo.MiddleNameMapping),
                LastName = BuildMappedValue(member.Properties, integrationInfo.LastNameMapping),
                NativeFirstName = BuildMappedValue(member.Properties, integrationInfo.NativeFirstNameMapping),
                NativeLastName = BuildMappedValue(member.Properties, integrationInfo.NativeLastNameMapping),
                Position = BuildMappedValue(member.Properties, integrationInfo.PositionMapping),               
                ADProperties = member.Properties
            };
            // With all ten department mappings null, Departments stays unset. Otherwise each slot
            // takes its mapped value. An unmapped slot that has a department column becomes "",
            // which keeps later values aligned with their columns. An unmapped slot past the last
            // column gets null from BuildMappedValue and is dropped. Example: three columns,
            // mappings 1 and 3 set and 2 null gives [v1, "", v3], and slots 4 to 10 vanish.
            var departments=integrationInfo.Department1Mapping==null &&
                            integrationInfo.Department2Mapping == null &&
                            integrationInfo.Department3Mapping == null &&
                            integrationInfo.Department4Mapping == null &&
                            integrationInfo.Department5Mapping == null &&
                            integrationInfo.Department6Mapping == null &&
                            integrationInfo.Department7Mapping == null &&
                            integrationInfo.Department8Mapping == null &&
                            integrationInfo.Department9Mapping == null &&
                            integrationInfo.Department10Mapping == null ?
                        null:
                        new[]
                        {
                            integrationInfo.Department1Mapping==null && departmentColumns!=null && departmentColumns.Length>0 ? string.Empty : BuildMappedValue(member.Properties, integrationInfo.Department1Mapping),
                            integrationInfo.Department2Mapping==null && departmentColumns!=null && departmentColumns.Length>1 ? string.Empty : BuildMappedValue(member.Properties, integrationInfo.Department2Mapping),
                            integrationInfo.Department3Mapping==null && departmentColumns!=null && departmentColumns.Length>2 ? string.Empty : BuildMappedValue(member.Properties, integrationInfo.Department3Mapping),
                            integrationInfo.Department4Mapping==null && departmentColumns!=null && departmentColumns.Length>3 ? string.Empty : BuildMappedValue(member.Properties, integrationInfo.Department4Mapping),
                            integrationInfo.Department5Mapping==null && departmentColumns!=null && departmentColumns.Length>4 ? string.Empty : BuildMappedValue(member.Properties, integrationInfo.Department5Mapping),
                            integrationInfo.Department6Mapping==null && departmentColumns!=null && departmentColumns.Length>5 ? string.Empty : BuildMappedValue(member.Properties, integrationInfo.Department6Mapping),
                            integrationInfo.Department7Mapping==null && departmentColumns!=null && departmentColumns.Length>6 ? string.Empty : BuildMappedValue(member.Properties, integrationInfo.Department7Mapping),
                            integrationInfo.Department8Mapping==null && departmentColumns!=null && departmentColumns.Length>7 ? string.Empty : BuildMappedValue(member.Properties, integrationInfo.Department8Mapping),
                            integrationInfo.Department9Mapping==null && departmentColumns!=null && departmentColumns.Length>8 ? string.Empty : BuildMappedValue(member.Properties, integrationInfo.Department9Mapping),
                            integrationInfo.Department10Mapping==null && departmentColumns!=null && departmentColumns.Length>9 ? string.Empty : BuildMappedValue(member.Properties, integrationInfo.Department10Mapping)
                        }.Where(m => m != null).ToArray();
            // An array whose values are all empty is stored as null. IsEquals skips the department
            // check when the AD side is null, so such a member does not count as changed just for
            // having no department values.
            result.Departments = departments != null && departments.Any(m => !string.IsNullOrEmpty(m)) ? departments : null;

            return result;
        }

        /// <summary>
        /// Collects each mapped AD property name once, e.g. when first name and native first name
        /// both map to the same property. Only the individual mappings are null-checked, so
        /// integrationInfo itself must not be null.
        /// </summary>
        public static string[] GetMappedProperties(ADIntegrationInfo integrationInfo)
        {
            var result = new List<string>();

            if (!string.IsNullOrEmpty(integrationInfo.MailMapping?.PropertyName)) result.Add(integrationInfo.MailMapping.PropertyName);
            if (!string.IsNullOrEmpty(integrationInfo.FirstNameMapping?.PropertyName)) result.Add(integrationInfo.FirstNameMapping.PropertyName);
            if (!string.IsNullOrEmpty(integrationInfo.MiddleNameMapping?.PropertyName)) result.Add(integrationInfo.MiddleNameMapping.PropertyName);
            if (!string.IsNullOrEmpty(integrationInfo.LastNameMapping?.PropertyName)) result.Add(integrationInfo.LastNameMapping.PropertyName);
            if (!string.IsNullOrEmpty(integrationInfo.NativeFirstNameMapping?.PropertyName)) result.Add(integrationInfo.NativeFirstNameMapping.PropertyName);
            if (!string.IsNullOrEmpty(integrationInfo.NativeLastNameMapping?.PropertyName)) result.Add(integrationInfo.NativeLastNameMapping.PropertyName);
            if (!string.IsNullOrEmpty(integrationInfo.PositionMapping?.PropertyName)) result.Add(integrationInfo.PositionMapping.PropertyName);

            // Department property names follow the fixed order 1 to 10; gaps are skipped.
            if (!string.IsNullOrEmpty(integrationInfo.Department1Mapping?.PropertyName)) result.Add(integrationInfo.Department1Mapping.PropertyName);
            if (!string.IsNullOrEmpty(integrationInfo.Department2Mapping?.PropertyName)) result.Add(integrationInfo.Department2Mapping.PropertyName);
            if (!string.IsNullOrEmpty(integrationInfo.Department3Mapping?.PropertyName)) result.Add(integrationInfo.Department3Mapping.PropertyName);
            if (!string.IsNullOrEmpty(integrationInfo.Department4Mapping?.PropertyName)) result.Add(integrationInfo.Department4Mapping.PropertyName);
            if (!string.IsNullOrEmpty(integrationInfo.Department5Mapping?.PropertyName)) result.Add(integrationInfo.Department5Mapping.PropertyName);
            if (!string.IsNullOrEmpty(integrationInfo.Department6Mapping?.PropertyName)) result.Add(integrationInfo.Department6Mapping.PropertyName);
            if (!string.IsNullOrEmpty(integrationInfo.Department7Mapping?.PropertyName)) result.Add(integrationInfo.Department7Mapping.PropertyName);
            if (!string.IsNullOrEmpty(integrationInfo.Department8Mapping?.PropertyName)) result.Add(integrationInfo.Department8Mapping.PropertyName);
            if (!string.IsNullOrEmpty(integrationInfo.Department9Mapping?.PropertyName)) result.Add(integrationInfo.Department9Mapping.PropertyName);
            if (!string.IsNullOrEmpty(integrationInfo.Department10Mapping?.PropertyName)) result.Add(integrationInfo.Department10Mapping.PropertyName);

            return result.Distinct().ToArray();
        }

        /// <summary>
        /// Trims and lowercases the address only to test it. If it ends with one fixed store
        /// subdomain suffix, the normalized address comes back with that suffix replaced by its
        /// parent domain. Any other address is returned exactly as given, neither trimmed nor
        /// lowercased. Null passes through.
        /// </summary>
        private static string HackFixPelvatraMail(string email)
        {
            if (email == null) return null;

            var normalizedEmail = email.Trim().ToLower();

            if (normalizedEmail.EndsWith("@stores.retailer.example")) return normalizedEmail.Replace("@stores.retailer.example", "@retailer.example");

            return email;
        }

        /// <summary>
        /// Has three outcomes. It returns null when the mapping is missing or names no property
        /// ("unmapped"), which callers use to skip fields. It returns "" when the user lacks the
        /// property or its value is null. Otherwise it returns normalized text. Words holds 1-based
        /// word positions. Example: value "John Paul Smith" with Words [3,1] gives "Smith John".
        /// Positions of 0 or below, or past the end, are skipped, so Words [4] gives "".
        /// </summary>
        private static string BuildMappedValue(Dictionary<string, object> userProperties, ADIntegrationMappingInfo mapping)
        {
            if (string.IsNullOrEmpty(mapping?.PropertyName)) return null;

            // userProperties must not be null, since TryGetValue is called on it directly.
            if (!userProperties.TryGetValue(mapping.PropertyName, out object sourceValue)) return string.Empty;
            if (mapping.Words == null || mapping.Words.Length <= 0 || sourceValue == null) return NormalizeString(sourceValue?.ToString()) ?? string.Empty;

            // Splits only on the space character and drops empty pieces from runs of spaces. A
            // word containing a line break stays one piece, and NormalizeString then turns "A\nB"
            // into "A B".
            var valueParts = sourceValue.ToString().Split(' ').Where(m => !string.IsNullOrWhiteSpace(m)).ToArray();
            var targetValues = mapping.Words.Select(i => i > 0 && i - 1 < valueParts.Length ? NormalizeString(valueParts[i - 1]) : null).Where(m => m != null);

            return string.Join(" ", targetValues);
        }

        /// <summary>
        /// Appends the mapped value after one space only when both the base value and the mapped
        /// value are non-blank. A blank base is returned unchanged, so a middle name never becomes
        /// the whole first name. Example: "Anna" plus "Maria" gives "Anna Maria".
        /// </summary>
        private static string AppendMappedValue(string value, Dictionary<string, object> userProperties, ADIntegrationMappingInfo mapping)
        {
            if (string.IsNullOrWhiteSpace(value)) return value;

            var appendedValue = BuildMappedValue(userProperties, mapping);
            if (string.IsNullOrWhiteSpace(appendedValue)) return value;

            return value + " " + appendedValue;
        }

        /// <summary>
        /// Turns each line break into one space (CRLF first, so it yields one space rather than
        /// two), collapses runs of spaces and trims the ends. Example: "a\r\n\r\nb" becomes "a  b",
        /// then "a b". Tabs are not collapsed, though Trim removes them at the ends.
        /// </summary>
        private static string NormalizeString(string text)
        {
            if (text == null) return null;

            text = text.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ");
            string previousText = null;
            while (true)
            {
                previousText = text;
                text = text.Replace("  ", " ");
                // Each pass shortens any run of spaces, so the loop ends once a pass changes
                // nothing; at that point previousText equals text.
                if (previousText.Length == text.Length) break;
            }
            return previousText.Trim();
        }
        
        /// <summary>
        /// Tries the names in order and returns the first property whose normalized value is
        /// non-empty. Example: ("mail", "userPrincipalName") falls back to the principal name when
        /// mail is absent or blank. Null or empty names are skipped, and it returns null when
        /// nothing qualifies. properties must be non-null.
        /// </summary>
        public static string BuildPropertyValue(Dictionary<string, object> properties, params string[] propNames)
        {
            foreach (var propName in propNames)
            {
                if (string.IsNullOrEmpty(propName)) continue;

                if (!properties.TryGetValue(propName, out object sourceValue)) continue;

                var result = NormalizeString(sourceValue?.ToString());
                if (!string.IsNullOrEmpty(result)) return result;
            }

            return null;
        }

        /// <summary>
        /// Works in two passes. The first maps each AD member to a current member and picks an
        /// operation. The second blocks linked current members that no AD member accounts for. Both
        /// arrays must be non-null, and matched AD members get the current member's Id written into
        /// them.
        /// </summary>
        public static List<ADSyncUserModel> BuildSyncUsersList(OrgMember[] currentMembers, OrgMember[] adMembers, string[] departmentColumns, StringBuilder sb = null)
        {
            sb?.AppendLine().AppendLine("*** BUILD USERS CHANGE:").AppendLine();

            var result = new List<ADSyncUserModel>();

            // Keeps members that carry an ExternalId, active or not; IsActive is tested later.
            var activeUsers = currentMembers.Where(m => !string.IsNullOrEmpty(m.ExternalId)).ToArray();
            // Records the ExternalIds of current members matched in the first pass, including
            // matches made by email, so the second pass does not block them although no AD member
            // shares their ExternalId.
            var processedMembers = new List<string>();

            foreach (var adMember in adMembers)
            {
                // Email is compared ignoring case. A null AD email matches current members whose
                // email is also null, but "" does not match null.
                var foundMembers = currentMembers.Where(m => string.Equals(m.Email, adMember.Email, StringComparison.OrdinalIgnoreCase)).ToArray();

                // Tries candidates in this order: an active member with the same email; the newest
                // (highest Id) inactive linked member with that email; the newest inactive
                // unlinked one; and finally, by ExternalId alone, the newest member sharing the AD
                // Guid.
                var lorlerexMember =
                    foundMembers.FirstOrDefault(m => m.IsActive == true) ??
                    foundMembers.OrderByDescending(m => m.Id).FirstOrDefault(m => !string.IsNullOrEmpty(m.ExternalId) && m.IsActive == false) ??
                    foundMembers.OrderByDescending(m => m.Id).FirstOrDefault(m => string.IsNullOrEmpty(m.ExternalId) && m.IsActive == false) ??
                    activeUsers.Where(m => m.ExternalId == adMember.ExternalId).OrderByDescending(m => m.Id).FirstOrDefault();

                sb?.AppendFormat("AD USER: '{0}' / {1}, LORLEREX USER ID: {2}", adMember.Email, adMember.IsActive == true ? "ACTIVE" : "NOT-ACTIVE", lorlerexMember?.Id.ToString() ?? "NOT FOUND");

                // With no match, an Add row is produced only for an active AD user that has an
                // email; any other unmatched AD user gets only the trace line.
                if (lorlerexMember == null)
                {
                    if (!string.IsNullOrWhiteSpace(adMember.Email) && adMember.IsActive == true)
                        result.Add(BuildADSyncUser(ADSyncUserModel.SyncStatusEnum.Add, ADSyncUserModel.OperationEnum.Add, adMember, null, departmentColumns,sb));
                }
                else
                {
                    // VIP members produce no row and are not recorded as processed; the second
                    // pass skips them for the same reason.
                    if (IsMemberSyncDisabled(lorlerexMember))
                    {
                        sb?.AppendLine(" [SYNC DISABLED]");
                        continue;
                    };

                    if(lorlerexMember.ExternalId!=null)
                        processedMembers.Add(lorlerexMember.ExternalId);
                    // Copies the service Id onto the AD member so the sync model built from it
                    // points at the existing record.
                    adMember.Id = lorlerexMember.Id;

                    // The first matching case wins. AD disabled with the record active gives
                    // ADBlocked, and that test comes before the blank-email test so a disabled
                    // user is never reported as ADMailEmpty. Then come blank AD email
                    // (ADMailEmpty), AD active with the record inactive (ActiveRestore), differing
                    // fields (Merge) and an unlinked but equal record (LinkViaMail). Everything
                    // else, including both inactive, is NoChange. Merge comes before LinkViaMail,
                    // so an unlinked record that also differs gets Merge with HasExternalId false.
                    if (adMember.IsActive == false && lorlerexMember.IsActive == true)
                        result.Add(BuildADSyncUser(ADSyncUserModel.SyncStatusEnum.Block, ADSyncUserModel.OperationEnum.ADBlocked, adMember, null, departmentColumns, sb));
                    else if (string.IsNullOrWhiteSpace(adMember.Email) && lorlerexMember.IsActive == true)
                        result.Add(BuildADSyncUser(ADSyncUserModel.SyncStatusEnum.Block, ADSyncUserModel.OperationEnum.ADMailEmpty, adMember, null, departmentColumns, sb));
                    else if (adMember.IsActive == true && lorlerexMember.IsActive == false)
                        result.Add(BuildADSyncUser(ADSyncUserModel.SyncStatusEnum.Change, ADSyncUserModel.OperationEnum.ActiveRestore, adMember, lorlerexMember, departmentColumns, sb));
                    else if (adMember.IsActive == true && lorlerexMember.IsActive == true && !IsEquals(adMember, lorlerexMember))
                        result.Add(BuildADSyncUser(ADSyncUserModel.SyncStatusEnum.Change, ADSyncUserModel.OperationEnum.Merge, adMember, lorlerexMember, departmentColumns, sb));
                    else if (adMember.IsActive == true && lorlerexMember.IsActive == true && string.IsNullOrEmpty(lorlerexMember.ExternalId))
                        result.Add(BuildADSyncUser(ADSyncUserModel.SyncStatusEnum.Change, ADSyncUserModel.OperationEnum.LinkViaMail, adMember, lorlerexMember, departmentColumns, sb));
                    else
                        result.Add(BuildADSyncUser(ADSyncUserModel.SyncStatusEnum.NoChange, ADSyncUserModel.OperationEnum.None, adMember, lorlerexMember, departmentColumns, sb));
                }

                sb?.AppendLine();
            }

            // Takes linked, active current members that no AD member shares an ExternalId with and
            // that the first pass did not match. Each becomes an ADNotExists block built from the
            // service record itself.
            var exterals = activeUsers.Where(m => m.IsActive == true && !adMembers.Any(a => a.ExternalId == m.ExternalId) && !processedMembers.Contains(m.ExternalId)).ToArray();
            foreach (var external in exterals)
            {
                sb?.AppendFormat("NOT AD MEMBER, LORLEREX USER: {0} / '{1}'", external.Id, external.Email);
                if (IsMemberSyncDisabled(external))
                {
                    sb?.AppendLine(" [SYNC DISABLED]");
                    continue;
                }

                // oldMember is null, so no old values or change flags are filled for this row.
                result.Add(BuildADSyncUser(ADSyncUserModel.SyncStatusEnum.Block, ADSyncUserModel.OperationEnum.ADNotExists, external, null, departmentColumns, sb));

                sb?.AppendLine();
            }

            return result;
        }

        /// <summary>
        /// Only the IsVIP flag decides whether a member is left out of both passes.
        /// </summary>
        private static bool IsMemberSyncDisabled(OrgMember member) => member.IsVIP;

        /// <summary>
        /// DoSync is true only for Add and Change. Operation and SourceOperation start equal, so
        /// the exception filter can later restore the original operation. Department shows only as
        /// many leading departments as there are departmentColumns, joined with ", " after dropping
        /// empties. Example: [Sales, "", East] with 2 columns gives "Sales". Null Departments
        /// leaves Value null. HasExternalId describes the old record, not the AD member.
        /// </summary>
        private static ADSyncUserModel BuildADSyncUser(
            ADSyncUserModel.SyncStatusEnum status,
            ADSyncUserModel.OperationEnum syncOperation,
            OrgMember member,
            OrgMember oldMember,
            string[] departmentColumns,StringBuilder sb)
        {
            sb?.AppendFormat(", SYNC: {0}", syncOperation.ToString());

            bool doSync = status == ADSyncUserModel.SyncStatusEnum.Add || status == ADSyncUserModel.SyncStatusEnum.Change;
            var result =
                new ADSyncUserModel
                {
                    DoSync = doSync,
                    SyncStatus = status,
                    Operation = syncOperation,
                    SourceOperation = syncOperation,
                    Member = member,
                    HasExternalId = !string.IsNullOrEmpty(oldMember?.ExternalId),
                    Email = new ChangedValue(member.Email),
                    FirstName = new ChangedValue(member.FirstName),
                    LastName = new ChangedValue(member.LastName),
                    NativeFirstName = new ChangedValue(member.NativeFirstName),
                    NativeLastName = new ChangedValue(member.NativeLastName),
                    Position = new ChangedValue(member.Position),
                    Department = new ChangedValue(member.Departments!=null? string.Join(", ", new[]
                    {
                        member.Departments?.Length > 0 && departmentColumns!=null && departmentColumns.Length>0 ? member.Departments[0] : null,
                        (member.Departments?.Length>1 && departmentColumns!=null && departmentColumns.Length>1 ?member.Departments[1] : null),
                        (member.Departments?.Length>2 && departmentColumns!=null && departmentColumns.Length>2 ?member.Departments[2] : null),
                        (member.Departments?.Length>3 && departmentColumns!=null && departmentColumns.Length>3 ?member.Departments[3] : null),
                        (member.Departments?.Length>4 && departmentColumns!=null && departmentColumns.Length>4 ?member.Departments[4] : null),
                        (member.Departments?.Length>5 && departmentColumns!=null && departmentColumns.Length>5 ?member.Departments[5] : null),
                        (member.Departments?.Length>6 && departmentColumns!=null && departmentColumns.Length>6 ?member.Departments[6] : null),
                        (member.Departments?.Length>7 && departmentColumns!=null && departmentColumns.Length>7 ?member.Departments[7] : null),
                        (member.Departments?.Length>8 && departmentColumns!=null && departmentColumns.Length>8 ?member.Departments[8] : null),
                        (member.Departments?.Length>9 && departmentColumns!=null && departmentColumns.Length>9 ?member.Departments[9] : null)
                    }.Where(m => !string.IsNullOrEmpty(m))) : (string)null)
                };

            // Old values and change flags are filled only when a current record exists. A null new
            // value never counts as changed, so unmapped fields are not flagged. Email ignores
            // case, the other fields are case-sensitive, and both sides are normalized first.
            if (oldMember != null)
            {
                result.Email.OldValue = oldMember.Email;
                result.Email.IsChanged = member.Email != null && !IsEquals(member.Email, oldMember.Email, StringComparison.OrdinalIgnoreCase);
                result.FirstName.OldValue = oldMember.FirstName;
                result.FirstName.IsChanged = member.FirstName != null && !IsEquals(member.FirstName, oldMember.FirstName, StringComparison.InvariantCulture);
                result.LastName.OldValue = oldMember.LastName;
                result.LastName.IsChanged = member.LastName != null && !IsEquals(member.LastName, oldMember.LastName, StringComparison.InvariantCulture);
                result.NativeFirstName.OldValue = oldMember.NativeFirstName;
                result.NativeFirstName.IsChanged = member.NativeFirstName != null && !IsEquals(member.NativeFirstName, oldMember.NativeFirstName, StringComparison.InvariantCulture);
                result.NativeLastName.OldValue = oldMember.NativeLastName;
                result.NativeLastName.IsChanged = member.NativeLastName != null && !IsEquals(member.NativeLastName, oldMember.NativeLastName, StringComparison.InvariantCulture);
                result.Position.OldValue = oldMember.Position;
                result.Position.IsChanged = member.Position != null && !IsEquals(member.Position, oldMember.Position, StringComparison.InvariantCulture);
                // The old department string follows the same column limit as the new one, so the
                // two strings compare like for like. string.Join never returns null here, so
                // OldValue is at least "".
                var oldDepartment = string.Join(", ", new[]
                    {
                        oldMember.Departments?.Length > 0 && departmentColumns!=null && departmentColumns.Length>0 ? oldMember.Departments[0] : null,
                        (oldMember.Departments?.Length>1 && departmentColumns!=null && departmentColumns.Length>1 ?oldMember.Departments[1] : null),
                        (oldMember.Departments?.Length>2 && departmentColumns!=null && departmentColumns.Length>2 ?oldMember.Departments[2] : null),
                        (oldMember.Departments?.Length>3 && departmentColumns!=null && departmentColumns.Length>3 ?oldMember.Departments[3] : null),
                        (oldMember.Departments?.Length>4 && departmentColumns!=null && departmentColumns.Length>4 ?oldMember.Departments[4] : null),
                        (oldMember.Departments?.Length>5 && departmentColumns!=null && departmentColumns.Length>5 ?oldMember.Departments[5] : null),
                        (oldMember.Departments?.Length>6 && departmentColumns!=null && departmentColumns.Length>6 ?oldMember.Departments[6] : null),
                        (oldMember.Departments?.Length>7 && departmentColumns!=null && departmentColumns.Length>7 ?oldMember.Departments[7] : null),
                        (oldMember.Departments?.Length>8 && departmentColumns!=null && departmentColumns.Length>8 ?oldMember.Departments[8] : null),
                        (oldMember.Departments?.Length>9 && departmentColumns!=null && departmentColumns.Length>9 ?oldMember.Departments[9] : null)
                    }.Where(m => !string.IsNullOrEmpty(m)));
                result.Department.OldValue = oldDepartment;
                // When the AD member has no departments, Value is null and the department is never
                // flagged as changed.
                result.Department.IsChanged = result.Department.Value!=null && !IsEquals(result.Department.Value, oldDepartment, StringComparison.InvariantCulture);

                // RowHeight is 57 when any field changed and 30 otherwise; rows without a current
                // record are not set here.
                result.RowHeight = result.Email.IsChanged ||
                                   result.FirstName.IsChanged ||
                                   result.LastName.IsChanged ||
                                   result.NativeFirstName.IsChanged ||
                                   result.NativeLastName.IsChanged ||
                                   result.Position.IsChanged ||
                                   result.Department.IsChanged
                                    ? 57 : 30;
            }

            return result;
        }

        /// <summary>
        /// Compares only the fields the AD side (member1) has set; null means unmapped and is
        /// ignored. Unlike the column-limited display string, departments are compared in full. An
        /// empty AD array against any non-empty current value differs, and then lengths and each
        /// pair must match. Example: [Sales, ""] against [Sales] differs on length.
        /// </summary>
        private static bool IsEquals(OrgMember member1, OrgMember member2)
        {
            if (member1.Email != null && !IsEquals(member1.Email, member2.Email, StringComparison.OrdinalIgnoreCase)) return false;
            if (member1.FirstName != null && !IsEquals(member1.FirstName, member2.FirstName, StringComparison.InvariantCulture)) return false;
            if (member1.LastName != null && !IsEquals(member1.LastName, member2.LastName, StringComparison.InvariantCulture)) return false;
            if (member1.NativeFirstName != null && !IsEquals(member1.NativeFirstName, member2.NativeFirstName, StringComparison.InvariantCulture)) return false;
            if (member1.NativeLastName != null && !IsEquals(member1.NativeLastName, member2.NativeLastName, StringComparison.InvariantCulture)) return false;
            if (member1.Position != null && !IsEquals(member1.Position, member2.Position, StringComparison.InvariantCulture)) return false;

            if (member1.Departments != null)
            {
                if (member1.Departments.Length == 0 && member2.Departments?.Any(m => !string.IsNullOrEmpty(m)) == true) return false;
                if (member1.Departments.Length != member2.Departments?.Length) return false;

                for (int i = 0; i < member1.Departments.Length; i++)
                    if (!IsEquals(member1.Departments[i], member2.Departments[i], StringComparison.InvariantCulture)) return false;
            }

            return true;
        }

        /// <summary>
        /// Treats null as "" and normalizes both sides, so null, "" and " " are all equal, and
        /// "John  Smith" equals "John Smith\n".
        /// </summary>
        private static bool IsEquals(string value1, string value2, StringComparison comparison = StringComparison.InvariantCulture)
        {
            return string.Equals(NormalizeString(value1 ?? ""), NormalizeString(value2 ?? ""), comparison);
        }

        /// <summary>
        /// NoChange, or any status not listed, returns null, meaning there is nothing to send;
        /// callers must check for null.
        /// </summary>
        public static SyncOrgMemberInfo BuildSyncOrgMember(ADSyncUserModel.SyncStatusEnum syncStatus, OrgMember member)
        {
            switch (syncStatus)
            {
                case ADSyncUserModel.SyncStatusEnum.Add:
                    return new SyncOrgMemberInfo() {SyncAction = SyncOrgMemberAction.Add, Member = member};
                case ADSyncUserModel.SyncStatusEnum.Change:
                    return new SyncOrgMemberInfo() {SyncAction = SyncOrgMemberAction.Change, Member = member};
                case ADSyncUserModel.SyncStatusEnum.Block:
                    return new SyncOrgMemberInfo() {SyncAction = SyncOrgMemberAction.Block, Member = member};
                default:
                    return null;
            }
        }

        /// <summary>
        /// Merges the explicit rules with one rule per exception email on the email property. An
        /// email is skipped when the list already holds a rule with the same property and value,
        /// ignoring case. Returns null rather than an empty array when there are no rules, and the
        /// matchers treat null as "nothing matches".
        /// </summary>
        public static ADExceptionRule[] BuildExceptionRules(ADExceptionRule[] exceptionRules, string[] exceptionEmals, string emailPropertyName)
        {
            var result = new List<ADExceptionRule>();
            if (exceptionRules != null) result.AddRange(exceptionRules);
            if (exceptionEmals != null && !string.IsNullOrEmpty(emailPropertyName))
            {
                var exceptionEmailRules = exceptionEmals
                                          .Where(m => !IsRuleExists(result, emailPropertyName, m))
                                          .Select(m => new ADExceptionRule() {PropName = emailPropertyName, Value = m});
                result.AddRange(exceptionEmailRules);
            }

            return result.Any() ? result.ToArray() : null;
        }

        /// <summary>
        /// Tolerates a null list and null entries in it.
        /// </summary>
        private static bool IsRuleExists(List<ADExceptionRule> exceptionRules, string propName, string value)
        {
            return exceptionRules?.Any(m => m != null && string.Equals(m.PropName, propName, StringComparison.InvariantCultureIgnoreCase) && string.Equals(m.Value, value, StringComparison.InvariantCultureIgnoreCase)) == true;
        }

        public static bool IsRegularExpression(string filterText, out Regex regexp)
        {
            regexp = null;

            if (string.IsNullOrEmpty(filterText)) return false;

            if (filterText.StartsWith("/"))
            {
                try
                {
                    var regText = filterText.Substring(1);
                    if (regText.EndsWith("/")) regText = regText.Substring(0, regText.Length - 1);
                    regexp = new Regex(regText);
                    return true;
                }
                catch (Exception)
                {
                    return true;
                }
            }

            return false;
        }
        
        /// <summary>
        /// True as soon as any rule matches; a null array gives false. Every entry must be
        /// non-null.
        /// </summary>
        public static bool IsMatchExceptionRules(ADSyncUserModel user, ADExceptionRule[] exceptionRules)
        {
            if (exceptionRules == null) return false;

            foreach (var exceptionRule in exceptionRules)
            {
                if (IsMatchExceptionRule(user, exceptionRule)) return true;
            }

            return false;
        }
        
        /// <summary>
        /// In the regex branch, the compiled regex is stored on the rule so later users skip
        /// parsing. The rule object is shared, so changing rule.Value afterwards keeps the cached
        /// pattern. An invalid pattern leaves the cache empty and is parsed again on each call. In
        /// that branch a missing property is tested as "", so "/^$/" matches users who lack it. In
        /// the substring branch a missing or null property never matches, and the test ignores
        /// case: "svc" matches "SVC_backup".
        /// </summary>
        public static bool IsMatchExceptionRule(ADSyncUserModel user, ADExceptionRule rule)
        {
            Regex regexp = null;
            if (rule.RegexCache != null || IsRegularExpression(rule.Value, out regexp))
            {
                if (rule.RegexCache == null) rule.RegexCache = regexp;
                if (rule.RegexCache == null) return false;

                object propValue = null;
                // If any link in the chain is null, TryGetValue is not called and propValue stays
                // null.
                user?.Member?.ADProperties?.TryGetValue(rule.PropName, out propValue);
                var checkValue = propValue?.ToString() ?? string.Empty;
                return rule.RegexCache.Match(checkValue).Success;
            }
            else
            {
                if (user?.Member?.ADProperties == null) return false;
                if (!user.Member.ADProperties.TryGetValue(rule.PropName, out var propValue)) return false;
                if (propValue == null) return false;
                var checkValue = propValue.ToString();
                return checkValue.IndexOf(rule.Value, StringComparison.OrdinalIgnoreCase) != -1;
            }
        }
        
        /// <summary>
        /// Copies only the fields listed here. Mapping objects and collections are shared by
        /// reference, so editing a mapping's contents through the copy also changes the source.
        /// </summary>
        public static ADIntegrationInfo CopyIntegrationInfo(ADIntegrationInfo source)
        {
            var result = new ADIntegrationInfo();
            result.LdapPath = source.LdapPath;
            result.SampleUsersCount = source.SampleUsersCount;
            result.MailMapping = source.MailMapping;
            result.FirstNameMapping = source.FirstNameMapping;
            result.MiddleNameMapping = source.MiddleNameMapping;
            result.LastNameMapping = source.LastNameMapping;
            result.NativeFirstNameMapping = source.NativeFirstNameMapping;
            result.NativeLastNameMapping = source.NativeLastNameMapping;
            result.PositionMapping = source.PositionMapping;
            result.Department1Mapping = source.Department1Mapping;
            result.Department2Mapping = source.Department2Mapping;
            result.Department3Mapping = source.Department3Mapping;
            result.Department4Mapping = source.Department4Mapping;
            result.Department5Mapping = source.Department5Mapping;
            result.Department6Mapping = source.Department6Mapping;
            result.Department7Mapping = source.Department7Mapping;
            result.Department8Mapping = source.Department8Mapping;
            result.Department9Mapping = source.Department9Mapping;
            result.Department10Mapping = source.Department10Mapping;               

            result.ExceptionEmails = source.ExceptionEmails;
            result.ExceptionRules = source.ExceptionRules;
            result.FilterGroups = source.FilterGroups;

            return result;
        }

        /// <summary>
        /// Copies the LDAP path and the exception rules reference only.
        /// </summary>
        public static ADRolesIntegrationInfo CopyRolesIntegrationInfo(ADRolesIntegrationInfo source)
        {
            var result = new ADRolesIntegrationInfo();

            result.LdapPath = source.LdapPath;
            result.ExceptionRules = source.ExceptionRules;

            return result;
        }

        /// <summary>
        /// Keeps the users that PrepareSyncUserForNonException accepts, in input order.
        /// doSyncChanges lists the users whose DoSync the caller should flip: false when demoted to
        /// Block, true when restored to Change. This method changes statuses and operations in
        /// place but leaves DoSync itself alone.
        /// </summary>
        public static List<ADSyncUserModel> BuildNonExceptionSyncUsers(List<ADSyncUserModel> users, ADExceptionRule[] exceptionRules, out List<SyncUserDoSyncChange> doSyncChanges)
        {
            var result = new List<ADSyncUserModel>(users.Count);
            doSyncChanges = new List<SyncUserDoSyncChange>();

            foreach (var user in users)
            {
                if (PrepareSyncUserForNonException(user, exceptionRules, out var doSyncChange))
                {
                    result.Add(user);
                    if (doSyncChange != null) doSyncChanges.Add(doSyncChange);
                }
            }

            return result;
        }

        /// <summary>
        /// Immutable pair of a user and the DoSync value it should take.
        /// </summary>
        public class SyncUserDoSyncChange
        {
            public ADSyncUserModel User { get; private set; }

            public bool DoSync { get; private set; }

            public SyncUserDoSyncChange(ADSyncUserModel user, bool doSync)
            {
                User = user;
                DoSync = doSync;
            }
        }

        /// <summary>
        /// Role counterpart of SyncUserDoSyncChange, used by BuildNonExceptionSyncRoles.
        /// </summary>
        public class SyncRoleDoSyncChange
        {
            public ADSyncRoleModel Role { get; private set; }

            public bool DoSync { get; private set; }

            public SyncRoleDoSyncChange(ADSyncRoleModel role, bool doSync)
            {
                Role = role;
                DoSync = doSync;
            }
        }

        /// <summary>
        /// Returns whether the user stays in the list and may change its status and operation in
        /// place. Calling it again on a user it already demoted is what allows a block to be lifted
        /// when the rules change.
        /// </summary>
        public static bool PrepareSyncUserForNonException(ADSyncUserModel user, ADExceptionRule[] exceptionRules, out SyncUserDoSyncChange doSyncChange)
        {
            doSyncChange = null;

            switch (user.SyncStatus)
            {
                // A new AD user that matches a rule is left out entirely rather than blocked.
                case ADSyncUserModel.SyncStatusEnum.Add:
                    if (!IsMatchExceptionRules(user, exceptionRules)) return true;
                    break;

                case ADSyncUserModel.SyncStatusEnum.Change:
                    // Only a Merge on a record that already has an ExternalId is demoted to a
                    // reversible block. Other matching changes, such as ActiveRestore, LinkViaMail
                    // or a Merge on an unlinked record, are dropped from the list.
                    if (IsMatchExceptionRules(user, exceptionRules))
                    {
                        if (user.Operation.In(ADSyncUserModel.OperationEnum.Merge) && user.HasExternalId)
                        {
                            doSyncChange = new SyncUserDoSyncChange(user, false);
                            user.SyncStatus = ADSyncUserModel.SyncStatusEnum.Block;
                            user.Operation = ADSyncUserModel.OperationEnum.EXFilterFromChange;
                            return true;
                        }
                        return false;
                    }
                    return true;

                case ADSyncUserModel.SyncStatusEnum.NoChange:
                    // A matching unchanged user becomes a reversible block; an unchanged user that
                    // matches nothing returns false and is not kept.
                    if (IsMatchExceptionRules(user, exceptionRules))
                    {
                        doSyncChange = new SyncUserDoSyncChange(user, false);
                        user.SyncStatus = ADSyncUserModel.SyncStatusEnum.Block;
                        user.Operation = ADSyncUserModel.OperationEnum.EXFilterFromNoChange;
                        return true;
                    }
                    break;

                case ADSyncUserModel.SyncStatusEnum.Block:
                    // Only blocks created by this filter are reconsidered; other blocks such as
                    // ADBlocked, ADMailEmpty and ADNotExists always stay, whatever the rules.
                    if (user.Operation == ADSyncUserModel.OperationEnum.EXFilterFromChange ||
                        user.Operation == ADSyncUserModel.OperationEnum.EXFilterFromNoChange)
                    {
                        if (IsMatchExceptionRules(user, exceptionRules))
                        {
                            return true;
                        }
                        else
                        {
                            // Once no rule matches, a block that came from Change returns to
                            // Change with its original operation and DoSync true. A block that
                            // came from NoChange returns to NoChange but is then dropped, as
                            // unchanged users are above.
                            if (user.Operation == ADSyncUserModel.OperationEnum.EXFilterFromChange)
                            {
                                doSyncChange = new SyncUserDoSyncChange(user, true);
                                user.SyncStatus = ADSyncUserModel.SyncStatusEnum.Change;
                                user.Operation = user.SourceOperation;
                                return true;
                            }
                            else if (user.Operation == ADSyncUserModel.OperationEnum.EXFilterFromNoChange)
                            {
                                user.SyncStatus = ADSyncUserModel.SyncStatusEnum.NoChange;
                                user.Operation = user.SourceOperation;
                            }
                        }
                    }
                    else
                    {
                        return true;
                    }
                    break;
            }

            return false;
        }
        
        /// <summary>
        /// A null list gives an empty array.
        /// </summary>
        public static OrgRole[] BuildOrgRolesList(List<ADGroupWithADUsers> groups)
        {
            return groups?.Select(m => BuildOrgRole(m)).ToArray() ?? new OrgRole[0];
        }

        /// <summary>
        /// The name comes from "name", falling back to "displayName", and is null if both are
        /// blank. ExternalId is the group Guid. The group's AD users are kept for
        /// BuildSyncRolesList to resolve.
        /// </summary>
        private static OrgRole BuildOrgRole(ADGroupWithADUsers group)
        {
            var result = new OrgRole()
            {
                Name = BuildPropertyValue(group.ADGroup.Properties, "name", "displayName"),
                ExternalId = group.ADGroup.Guid.ToString(),
                IsBanned = false,
                ADProperties = group.ADGroup.Properties,
                ADUsers = group.ADUsers
            };

            return result;
        }

        /// <summary>
        /// orgMembers is indexed by Id, so duplicate Ids make ToDictionary throw. Each AD role gets
        /// its members resolved, is matched to a current role by ExternalId and gets an operation.
        /// A last pass blocks linked current roles that AD no longer has. adRole.Members,
        /// NewMembers and Id are written in place.
        /// </summary>
        public static List<ADSyncRoleModel> BuildSyncRolesList(OrgRole[] currentRoles, OrgRole[] adRoles, OrgMember[] orgMembers)
        {
            var result = new List<ADSyncRoleModel>();

            var allPersons = orgMembers.ToDictionary(m => m.Id);
            var activeRoles = currentRoles.Where(m => !string.IsNullOrEmpty(m.ExternalId)).ToArray();
            var processedRoles = new HashSet<string>();

            foreach (var adRole in adRoles)
            {
                var newMembers = new List<OrgMember>();
                var newLorlerexUsers = new List<ADSyncRoleUserModel>();
                var newNonLorlerexMembers = new List<string>();
                foreach (var user in adRole.ADUsers)
                {
                    // An AD user resolves to an active member with the same ExternalId, then to
                    // any member with it. Failing that, it resolves to an unlinked member whose
                    // email (from "mail", else "userPrincipalName") matches case-sensitively after
                    // normalization, unlike the case-insensitive user sync.
                    var lorlerexUser = orgMembers.FirstOrDefault(m => m.ExternalId == user.Guid.ToString() && m.IsActive == true) ??
                                    orgMembers.FirstOrDefault(m => m.ExternalId == user.Guid.ToString());
                    if (lorlerexUser == null)
                    {
                        var userEmail = BuildPropertyValue(user.Properties, "mail", "userPrincipalName");
                        lorlerexUser = orgMembers.FirstOrDefault(m =>
                            string.IsNullOrEmpty(m.ExternalId) && IsEquals(m.Email, userEmail, StringComparison.InvariantCulture));
                        // An unresolved user is listed for display by "givenName", falling back to
                        // the principal name, and its Guid goes into NewMembers.
                        if (lorlerexUser == null)
                        {
                            var userName = BuildPropertyValue(user.Properties, "givenName", "userPrincipalName");
                            newLorlerexUsers.Add(new ADSyncRoleUserModel(userName, userEmail));
                        }
                            
                    }
                    if (lorlerexUser != null)
                    {
                        // A resolved but fired member is left out of both Members and NewMembers.
                        if (!lorlerexUser.IsFired)
                            newMembers.Add(lorlerexUser);
                    }
                    else
                        newNonLorlerexMembers.Add(user.Guid.ToString());
                }

                // Members holds service Ids only; NewMembers is null rather than empty when every
                // AD user was resolved.
                adRole.Members = newMembers.Select(m => m.Id).ToArray();
                adRole.NewMembers = newNonLorlerexMembers.Any() ? newNonLorlerexMembers.ToArray() : null;

                // Among current linked roles with the same ExternalId, the one with the highest Id
                // is used.
                var curRole = activeRoles.Where(m => m.ExternalId == adRole.ExternalId).OrderByDescending(m => m.Id).FirstOrDefault();
                // Every resolved member is marked None; BuildSyncOrgRoleInfo turns None entries of
                // an Add role into its AddMembers.
                if (curRole == null)
                {
                    var allNewMembers = newMembers.Select(m => CreateADSyncRoleUserModel(ADSyncRoleUserModel.OperationEnum.None, m)).ToArray();
                    result.Add(BuildADSyncRole(ADSyncRoleModel.SyncStatusEnum.Add, ADSyncRoleModel.OperationEnum.Add, adRole, allNewMembers, null,
                        newLorlerexUsers));
                }
                else
                {
                    if (!string.IsNullOrEmpty(curRole.ExternalId)) processedRoles.Add(curRole.ExternalId);
                    adRole.Id = curRole.Id;

                    // A banned role gets status Add with operation ActiveRestore, not Change, so
                    // its whole membership is sent again on restore.
                    if (curRole.IsBanned)
                    {
                        var allNewMembers = newMembers.Select(m => CreateADSyncRoleUserModel(ADSyncRoleUserModel.OperationEnum.None, m)).ToArray();
                        result.Add(BuildADSyncRole(ADSyncRoleModel.SyncStatusEnum.Add, ADSyncRoleModel.OperationEnum.ActiveRestore, adRole, allNewMembers, null,
                            newLorlerexUsers));
                    }
                    else if (!IsEquals(adRole, curRole))
                    {
                        var memberChanges = BuildMembersChange(adRole, curRole, allPersons);
                        result.Add(BuildADSyncRole(ADSyncRoleModel.SyncStatusEnum.Change, ADSyncRoleModel.OperationEnum.Merge, adRole, memberChanges, curRole,
                            newLorlerexUsers));
                    }
                    else
                        result.Add(BuildADSyncRole(ADSyncRoleModel.SyncStatusEnum.NoChange, ADSyncRoleModel.OperationEnum.None, adRole, null, curRole,
                            newLorlerexUsers));
                }
            }

            // Linked, unbanned current roles that match no AD role and were not matched above are
            // blocked, with no member lists.
            var exterals = activeRoles.Where(m => !m.IsBanned && !adRoles.Any(a => a.ExternalId == m.ExternalId) && !processedRoles.Contains(m.ExternalId)).ToArray();
            foreach (var external in exterals)
            {
                result.Add(BuildADSyncRole(ADSyncRoleModel.SyncStatusEnum.Block, ADSyncRoleModel.OperationEnum.ADNotExists, external, null, null, null));
            }

            return result;
        }

        /// <summary>
        /// Finds the set difference in both directions. Example: AD [1,2,3] against current [2,4]
        /// gives Add 1 and 3 and Remove 4. Ids missing from allPersons are dropped silently.
        /// </summary>
        private static IEnumerable<ADSyncRoleUserModel> BuildMembersChange(OrgRole adRole, OrgRole curRole, Dictionary<int, OrgMember> allPersons)
        {
            var adMemberIds = adRole.Members ?? new int[0];
            var curMemberIds = curRole.Members ?? new int[0];

            var result = adMemberIds.Except(curMemberIds).Select(m => allPersons.TryGetValue(m, out var res) ? res : null).Where(m => m != null)
                .Select(m => CreateADSyncRoleUserModel(ADSyncRoleUserModel.OperationEnum.Add, m))
                .Union(
                    curMemberIds.Except(adMemberIds).Select(m => allPersons.TryGetValue(m, out var res) ? res : null).Where(m => m != null)
                        .Select(m => CreateADSyncRoleUserModel(ADSyncRoleUserModel.OperationEnum.Remove, m))
                );

            return result.ToArray();
        }

        /// <summary>
        /// The display name is the first and last name joined by one space; a missing part leaves
        /// just the space.
        /// </summary>
        private static ADSyncRoleUserModel CreateADSyncRoleUserModel(ADSyncRoleUserModel.OperationEnum op, OrgMember member)
        {
            return new ADSyncRoleUserModel(op, member.FirstName + " " + member.LastName, member.Email, member.Id);
        }

        /// <summary>
        /// The name is compared only when the AD side has one. Members are compared as sets after
        /// checking counts, so [1,1,2] and [1,2,2] count as equal; two empty lists are equal too.
        /// </summary>
        private static bool IsEquals(OrgRole role1, OrgRole role2)
        {
            if (role1.Name != null && !IsEquals(role1.Name, role2.Name, StringComparison.InvariantCulture)) return false;

            var members1 = role1.Members ?? new int[0];
            var members2 = role2.Members ?? new int[0];

            if (members1.Length == 0 && members2.Length == 0) return true;
            if (members1.Length != members2.Length) return false;

            return (members1.Except(members2).Count() == 0 &&
                    members2.Except(members1).Count() == 0);
        }
        
        /// <summary>
        /// DoSync is true only for Add and Change. LorlerexUsers holds entries for service members,
        /// and NonLorlerexUsers holds AD users with no service record. Both lists must already
        /// exist on a new ADSyncRoleModel, since the code adds to them without creating them. Name
        /// change flags are filled only when an old role is given.
        /// </summary>
        private static ADSyncRoleModel BuildADSyncRole(
            ADSyncRoleModel.SyncStatusEnum status,
            ADSyncRoleModel.OperationEnum syncOperation,
            OrgRole role,
            IEnumerable<ADSyncRoleUserModel> roleMembers,
            OrgRole oldRole,
            IEnumerable<ADSyncRoleUserModel> roleNonLorlerexMembers)
        {
            bool doSync = status == ADSyncRoleModel.SyncStatusEnum.Add || status == ADSyncRoleModel.SyncStatusEnum.Change;

            var result =
                new ADSyncRoleModel
                {
                    DoSync = doSync,
                    SyncStatus = status,
                    Operation = syncOperation,
                    SourceOperation = syncOperation,
                    Role = role,
                    Name = new ChangedValue(role.Name)
                };
            if (roleMembers != null)
                result.LorlerexUsers.AddRange(roleMembers);
            if (roleNonLorlerexMembers != null)
                result.NonLorlerexUsers.AddRange(roleNonLorlerexMembers);
            if (oldRole != null)
            {
                result.Name.OldValue = oldRole.Name;
                result.Name.IsChanged = role.Name != null && !IsEquals(role.Name, oldRole.Name, StringComparison.InvariantCulture);
            }

            return result;
        }


        /// <summary>
        /// Follows the same rules as the user filter, with two differences. Any matching Change
        /// except ActiveRestore becomes a reversible block, whether or not the role is linked. A
        /// matching ActiveRestore is dropped. Matching Add roles, unmatched NoChange roles and
        /// blocks restored to NoChange are also left out.
        /// </summary>
        public static List<ADSyncRoleModel> BuildNonExceptionSyncRoles(List<ADSyncRoleModel> roles, ADExceptionRule[] exceptionRules, out List<SyncRoleDoSyncChange> doSyncChanges)
        {
            var result = new List<ADSyncRoleModel>(roles.Count);
            doSyncChanges = new List<SyncRoleDoSyncChange>();

            foreach (var role in roles)
            {
                switch (role.SyncStatus)
                {
                    case ADSyncRoleModel.SyncStatusEnum.Add:
                        if (!IsMatchExceptionRules(role, exceptionRules))
                            result.Add(role);
                        break;
                    case ADSyncRoleModel.SyncStatusEnum.Change:
                        if (IsMatchExceptionRules(role, exceptionRules))
                        {
                            if (role.Operation != ADSyncRoleModel.OperationEnum.ActiveRestore)
                            {
                                doSyncChanges.Add(new SyncRoleDoSyncChange(role, false));
                                role.SyncStatus = ADSyncRoleModel.SyncStatusEnum.Block;
                                role.Operation = ADSyncRoleModel.OperationEnum.EXFilterFromChange;
                                result.Add(role);
                            }
                        }
                        else
                            result.Add(role);
                        break;
                    case ADSyncRoleModel.SyncStatusEnum.NoChange:
                        if (IsMatchExceptionRules(role, exceptionRules))
                        {
                            doSyncChanges.Add(new SyncRoleDoSyncChange(role, false));
                            role.SyncStatus = ADSyncRoleModel.SyncStatusEnum.Block;
                            role.Operation = ADSyncRoleModel.OperationEnum.EXFilterFromNoChange;
                            result.Add(role);
                        }
                        break;
                    case ADSyncRoleModel.SyncStatusEnum.Block:
                        if (role.Operation == ADSyncRoleModel.OperationEnum.EXFilterFromChange ||
                            role.Operation == ADSyncRoleModel.OperationEnum.EXFilterFromNoChange)
                        {
                            if (IsMatchExceptionRules(role, exceptionRules))
                            {
                                result.Add(role);
                            }
                            else
                            {
                                // A lifted block from Change returns to Change with DoSync true;
                                // one from NoChange gets its status back but is not kept.
                                if (role.Operation == ADSyncRoleModel.OperationEnum.EXFilterFromChange)
                                {
                                    doSyncChanges.Add(new SyncRoleDoSyncChange(role, true));
                                    role.SyncStatus = ADSyncRoleModel.SyncStatusEnum.Change;
                                    role.Operation = role.SourceOperation;
                                    result.Add(role);
                                }
                                else if (role.Operation == ADSyncRoleModel.OperationEnum.EXFilterFromNoChange)
                                {
                                    role.SyncStatus = ADSyncRoleModel.SyncStatusEnum.NoChange;
                                    role.Operation = role.SourceOperation;
                                }
                            }
                        }
                        else
                        {
                            result.Add(role);
                        }

                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Applies the same rule logic as the user overload, reading the role's ADProperties
        /// instead.
        /// </summary>
        public static bool IsMatchExceptionRules(ADSyncRoleModel role, ADExceptionRule[] exceptionRules)
        {
            if (exceptionRules == null) return false;

            foreach (var exceptionRule in exceptionRules)
            {
                if (IsMatchExceptionRule(role, exceptionRule)) return true;
            }

            return false;
        }

        /// <summary>
        /// Matches the same way as the user version and fills the same RegexCache on the shared
        /// rule, so a rule used for both users and roles is parsed once.
        /// </summary>
        public static bool IsMatchExceptionRule(ADSyncRoleModel role, ADExceptionRule rule)
        {
            Regex regexp = null;
            if (rule.RegexCache != null || IsRegularExpression(rule.Value, out regexp))
            {
                if (rule.RegexCache == null) rule.RegexCache = regexp;
                if (rule.RegexCache == null) return false;

                object propValue = null;
                role?.Role?.ADProperties?.TryGetValue(rule.PropName, out propValue);
                var checkValue = propValue?.ToString() ?? string.Empty;
                return rule.RegexCache.Match(checkValue).Success;
            }
            else
            {
                if (role?.Role?.ADProperties == null) return false;
                if (!role.Role.ADProperties.TryGetValue(rule.PropName, out var propValue)) return false;
                if (propValue == null) return false;
                var checkValue = propValue.ToString();
                return checkValue.IndexOf(rule.Value, StringComparison.OrdinalIgnoreCase) != -1;
            }
        }

        /// <summary>
        /// NoChange gives null, meaning nothing to send; Add, Change and Block are converted by
        /// BuildSyncOrgRoleInfo.
        /// </summary>
        public static SyncOrgRoleInfo BuildSyncOrgRole(ADSyncRoleModel role)
        {
            if (role.SyncStatus == ADSyncRoleModel.SyncStatusEnum.Add || role.SyncStatus == ADSyncRoleModel.SyncStatusEnum.Change ||
                role.SyncStatus == ADSyncRoleModel.SyncStatusEnum.Block)
            {
                return BuildSyncOrgRoleInfo(role);
            }

            return null;
        }

        /// <summary>
        /// Add sends every resolved member as AddMembers, tagged Restore for ActiveRestore (banned
        /// roles arrive here with Add status). Change and Block send the Add and Remove entries of
        /// the diff. An ADNotExists block has no entries, so both arrays are empty. A block demoted
        /// from Change keeps its Merge diff. NoChange sets no member lists.
        /// </summary>
        public static SyncOrgRoleInfo BuildSyncOrgRoleInfo(ADSyncRoleModel role)
        {
            var result = new SyncOrgRoleInfo();
            result.Role = role.Role;
            if (role.SyncStatus == ADSyncRoleModel.SyncStatusEnum.Add)
            {
                if (role.Operation == ADSyncRoleModel.OperationEnum.ActiveRestore)
                {
                    result.SyncAction = SyncOrgRoleAction.Restore;
                    // Only entries built from existing service members are passed on. LorlerexId
                    // is assumed to be set for them, and .Value throws if it is not.
                    result.AddMembers = role.LorlerexUsers.Where(m => m.Operation == ADSyncRoleUserModel.OperationEnum.None).Select(m => m.LorlerexId.Value).ToArray();
                    
                }
                else
                {
                    result.SyncAction = SyncOrgRoleAction.Add;
                    result.AddMembers = role.LorlerexUsers.Where(m => m.Operation == ADSyncRoleUserModel.OperationEnum.None).Select(m => m.LorlerexId.Value).ToArray();
                }
            }
            else if(role.SyncStatus==ADSyncRoleModel.SyncStatusEnum.NoChange)
                {
                    result.SyncAction = SyncOrgRoleAction.NoChange;
                }
            else
            {
                result.SyncAction = role.SyncStatus == ADSyncRoleModel.SyncStatusEnum.Change ? SyncOrgRoleAction.Change : SyncOrgRoleAction.Block;
                result.AddMembers = role.LorlerexUsers.Where(m => m.Operation == ADSyncRoleUserModel.OperationEnum.Add).Select(m => m.LorlerexId.Value)
                    .ToArray();
                result.RemoveMembers = role.LorlerexUsers.Where(m => m.Operation == ADSyncRoleUserModel.OperationEnum.Remove).Select(m => m.LorlerexId.Value)
                    .ToArray();
            }

            return result;
        }

        /// <summary>
        /// Keeps groups that checkAction accepts, or all groups when it is null. Each group's
        /// member keys are looked up in reader.GroupUsers, and only found, non-null, active users
        /// are kept. Unknown keys are skipped, and groups left with no users are still returned.
        /// </summary>
        public static List<ADGroupWithADUsers> BuildGroupsWithADMembers(ADReader reader, Func<ADReader.GroupInfo, bool> checkAction = null)
        {
            var result = new List<ADGroupWithADUsers>();
            foreach (var group in reader.Groups)
            {
                // Equivalent to checkAction != null && !checkAction(group).
                if (checkAction != null ? !checkAction(group) : false) continue;
                var finalGroup = new ADGroupWithADUsers(group);
                foreach (var member in group.Members)
                {
                    if (reader.GroupUsers.TryGetValue(member, out var adUser) && adUser != null)
                    {
                        if(adUser.IsActive)
                            finalGroup.ADUsers.Add(adUser);
                    }
                }
                result.Add(finalGroup);
            }
            return result;
        }

        /// <summary>
        /// A null users list or null filterGroups returns users unchanged, so no group filter means
        /// no filtering. Otherwise a user is kept when its normalized path appears in any filter
        /// group's member list. An empty filterGroups array therefore keeps no users.
        /// </summary>
        public static List<ADReader.UserInfo> FilterADUsersByRoles(List<ADReader.UserInfo> users, ADReader.GroupInfo[] filterGroups, StringBuilder sb=null, ADIntegrationInfo integrationInfo=null)
        {
            sb?.AppendLine().AppendLine("FILTER AD USERS BY GROUPS:").AppendLine();

            if (users == null || filterGroups == null)
            {
                sb?.AppendFormat("Users is empty: {0}", users == null).AppendLine();
                sb?.AppendFormat("FilterGroups is empty: {0}", filterGroups == null).AppendLine();

                return users;
            }

            foreach (var filterGroup in filterGroups)
            {
                sb?.AppendFormat("*** FILTER GROUP '{0}':", filterGroup.Path).AppendLine();

                if (filterGroup.Members?.Any() == true)
                {
                    foreach (var member in filterGroup.Members) sb?.AppendFormat("MEMBER: '{0}'", member ?? "(null)").AppendLine();

                }
                else sb?.AppendLine("NO MEMBERS.");

                sb?.AppendLine();

            }

            // Membership in any one group is enough. The set ignores case, and both sides go
            // through NormalizeDnPath so they compare in the same form.
            var memberHash = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var group in filterGroups)
            {
                if (group.Members?.Any() == true)
                    memberHash.UnionWith(group.Members.Select(LdapPathTools.NormalizeDnPath));
            }

            sb?.AppendLine("*** FILTER USERS:");

            var result = new List<ADReader.UserInfo>();
            int usersInRole = 0, usersNotInRole = 0;
            foreach (var user in users)
            {
                var findUser = memberHash.Contains(LdapPathTools.NormalizeDnPath(user.PathWithoutLdap));
                if (findUser)
                {
                    usersInRole++;
                    result.Add(user);
                }
                else usersNotInRole++;

                // The email is worked out only for the trace line; "(no mapping)" stands in when
                // there is no mail mapping.
                string userEmail = integrationInfo?.MailMapping != null ? BuildMappedValue(user.Properties, integrationInfo.MailMapping) : "(no mapping)";
                sb?.AppendFormat("CHECK: '{0}' / '{1}' - {2}", user.Path??"(null)", userEmail, findUser ? "YES" : "NO").AppendLine();
            }

            // The YES and NO counts together equal the number of users checked.
            sb?.AppendFormat("*** FILTER USERS END: YES = {0}, NO = {1}", usersInRole, usersNotInRole).AppendLine();

            return result;
        }
    }
}
