namespace TalraVan
{
	public static class LdapPathTools
	{
		private const string LDAP = "LDAP://";
		public static string PathWithoutLdap(string path)
		{
			if (path?.StartsWith(LDAP, System.StringComparison.InvariantCultureIgnoreCase) ?? false)
			{
				// "LDAP://server[:port]/DN" (bound to a server, as every path under Mono is) gives the DN,
				// as group members name it; "LDAP://DN" gives the DN.
				var rest = path.Substring(LDAP.Length);
				int slash = rest.IndexOf('/');
				return slash > 0 && rest.IndexOf('=') > slash ? rest.Substring(slash + 1) : rest;
			}
			return path;
		}

		public static string NormalizeDnPath(string path)
		{
			// Turns escaped slashes "\/" into plain "/"; null passes through as null.
			return path?.Replace("\\/", "/");
		}
	}
}
