/*
 * Data contract for a user's name, email, locale, optional id, organization ids and Can*
 * permission flags, extending ServiceResponse. No member sets EmitDefaultValue, so false flags and
 * null ids are still written out.
 */
using System.Runtime.Serialization;

namespace TalraVan.Models
{
	[DataContract]
	public class UserInfo : ServiceResponse
	{
		[DataMember]
		public string FirstName { get; set; }

		[DataMember]
		public string LastName { get; set; }

		[DataMember]
		public string Email { get; set; }

		[DataMember]
		public Locale Locale { get; set; }

		[DataMember]
		public int? Id { get; set; }

		[DataMember]
		public bool CanMakeBackup { get; set; }
		[DataMember]
		public bool CanSendLogs { get; set; }
		[DataMember]
		public int OrganizationId { get; set; }
		[DataMember]
		public int? OrganizationCatalogId { get; set; }
		[DataMember]
		public bool CanSyncUsers { get; set; }
		[DataMember]
		public bool CanSendADStructure { get; set; }

		[DataMember]
		public bool CanSyncCatalogs { get; set; }

		[DataMember]
		public bool CanConfigureIntegrations { get; set; }
	}
}
