/*
 * Holds a user's profile as received: identity, locale, organization, role entries and the
 * permission flags for backup, log sending, user, structure and catalog sync, and integration
 * setup.
 */
namespace TalraVan.Models
{
    public class RawProfile
    {
        public int Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public Locale Locale { get; set; }
        public bool CanMakeBackup { get; set; }
        public bool CanSendLogs { get; set; }
        public Person[] Roles { get; set; }
        public int OrganizationId { get; set; }
        public int? OrganizationCatalogId { get; set; }
        public bool CanSyncUsers { get; set; }
        /// <summary>
        /// Nullable flags can tell an absent value apart from false.
        /// </summary>
        public bool? CanSendADStructure { get; set; }
        public bool CanSyncCatalogs { get; set; }
        public bool? CanConfigureIntegrations { get; set; }
    }
}
