namespace TalraVan
{
	public static class LdapPathTools
	{
		private const string LDAP = "LDAP://";
		public static string PathWithoutLdap(string path)
		{
			if (path?.StartsWith(LDAP, System.StringComparison.InvariantCultureIgnoreCase) ?? false)
				return path.Substring(LDAP.Length);
			return path;
		}

		public static string NormalizeDnPath(string path)
		{
			// Turns escaped slashes "\/" into plain "/"; null passes through as null.
			return path?.Replace("\\/", "/");
		}
	}
}
