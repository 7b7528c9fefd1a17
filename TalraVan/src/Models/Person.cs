/*
 * Plain record of id, names and email; ToString right-aligns the id in five characters, e.g. "[
 * 42] First Last".
 */
using System.Runtime.Serialization;

namespace TalraVan.Models
{
	public class Person
	{
		[DataMember]
		public int Id { get; set; }

		[DataMember]
		public string FirstName { get; set; }

		[DataMember]
		public string LastName { get; set; }

		[DataMember]
		public string Email { get; set; }

		public override string ToString()
		{
			return $"[{Id,5}] {FirstName} {LastName}";
		}
	}
}
