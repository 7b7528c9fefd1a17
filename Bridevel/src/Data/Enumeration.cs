/*
 * Holds one enumeration member: a symbolic name within a named domain, with its numeric value, its
 * user-facing text and its owning instance, all fixed at construction and exposed read-only.
 */
using System.ComponentModel;

namespace Bridevel.Data
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class Enumeration
	{
		Instance	instance;
		string		domainName;
		string		symbolicName;
		int			numericValue;
		string		userValue;

		/// <summary>
		/// The domain name is stored as given; nothing here checks it against an existing Domain.
		/// </summary>
		public Enumeration(Instance instance, string domainName, string symbolicName, int numericValue, string userValue)
		{
			this.instance		= instance;
			this.domainName		= domainName;
			this.symbolicName	= symbolicName;
			this.numericValue	= numericValue;
			this.userValue		= userValue;
		}

		public string	DomainName		{get {return domainName;}}
		public string	SymbolicName	{get {return symbolicName;}}
		public int		NumericValue	{get {return numericValue;}}
		public string	UserValue		{get {return userValue;}}
		public Instance	Instance		{get {return instance;}}

	}
}
