/*
 * Builds every endpoint URL the client calls from three roots given at construction: a base server
 * URL, a public API URL and a files URL. Three nested groups expose the URLs as properties and
 * methods; each holds the parent manager and calls its private builders, which all end in Combine,
 * so slash handling is the same everywhere. The web-app and restapi URLs hang off the base root,
 * and the v4 URLs off the API root, except FilesUrl, which uses the files root. The static members
 * build authorization URLs without needing an instance.
 */
using System;

namespace ZenleMex.Api
{
	public class EndpointManager
	{
		private const string AccountsServerUrl = "https://accounts.pyrus.com/";
		private const string AuthorizationUrl = "api/v4/auth";

		private readonly string _baseUrl;
		private readonly string _apiUrl;
		private readonly string _filesUrl;

		/// <summary>
		/// Static, so no instance or roots are needed; the result is the accounts server's auth
		/// path with include_base_url=true, whereas GetClusterServerAuthorizationUrl puts the same
		/// path on a given server with no query.
		/// </summary>
		public static readonly string AccountsServerAuthorizationUrl = AccountsServerUrl + AuthorizationUrl + "?include_base_url=true";
		public BaseUrls Base { get; }
		public V3Urls V3 { get; }
		public V4Urls V4 { get; }

		public EndpointManager(string baseUrl, string apiUrl, string filesUrl)
		{
			// Rejecting null roots here means Combine's own null check can fire only for a null
			// path or for a null server passed to GetClusterServerAuthorizationUrl.
			_baseUrl = baseUrl ?? throw new ArgumentNullException(nameof(baseUrl));
			_apiUrl = apiUrl ?? throw new ArgumentNullException(nameof(apiUrl));
			_filesUrl = filesUrl ?? throw new ArgumentNullException(nameof(filesUrl));
			Base = new BaseUrls(this);
			V3 = new V3Urls(this);
			V4 = new V4Urls(this);
		}

		public static string GetClusterServerAuthorizationUrl(string baseServerUrl)
		{
			return Combine(baseServerUrl, AuthorizationUrl);
		}

		private string BuildBaseServerUrl(string path)
		{
			return Combine(_baseUrl, path);
		}

		private string BuildRestApiUrl(string path, int? version = null)
		{
			var basePath = $"restapi/{path}";
			// Only whether version is null matters: any non-null value, 2 or 4, appends
			// ?version=2. For example, ("addtask", 2) gives root/restapi/addtask?version=2, so a
			// path that already carries a query must be passed without a version.
			var url = version == null ? basePath : $"{basePath}?version=2";
			return Combine(_baseUrl, url);
		}

		private string BuildPublicApiV4Url(string path)
		{
			return Combine(_apiUrl, path);
		}

		private string BuildFilesUrl(string path)
		{
			return Combine(_filesUrl, path);
		}

		private static string Combine(string baseUrl, string pathAndQuery)
		{
			if (baseUrl == null) throw new ArgumentNullException(nameof(baseUrl));
			if (pathAndQuery == null) throw new ArgumentNullException(nameof(pathAndQuery));
			// Leaves exactly one slash at the join when each side carries at most one: ("host",
			// "/x") and ("host/", "x") both give host/x. An empty path returns the base with a
			// trailing slash, which is what WebAppUrl and ApiUrl produce.
			baseUrl = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
			return baseUrl + (pathAndQuery.StartsWith("/") ? pathAndQuery.Substring(1) : pathAndQuery);
		}

		/// <summary>
		/// Web-app links on the base root; InstallerUrl is the only member here built on the fixed
		/// main cloud address rather than that root.
		/// </summary>
		public class BaseUrls
		{
			public const string MainCloudUrl = "https://pyrus.com/";

			private readonly EndpointManager _parent;

			public string WebAppUrl => GetWithBaseServerUrl("");
			public string InstallerUrl => MainCloudUrl + "Binaries/TalroRio.msi";

			/// <summary>
			/// Holds a {0} placeholder for string.Format with one argument; everything after # is a
			/// URL fragment.
			/// </summary>
			public string PersonProfileUrlTemplate => GetWithBaseServerUrl("t#pp{0}");

			public BaseUrls(EndpointManager parent)
			{
				_parent = parent ?? throw new ArgumentNullException(nameof(parent));
			}

			/// <summary>
			/// For taskId 42 this gives root/t#id42.
			/// </summary>
			public string GetWebTaskUrl(int taskId) => GetWithBaseServerUrl($"t#id{taskId}");

			private string GetWithBaseServerUrl(string url)
			{
				return _parent.BuildBaseServerUrl(url);
			}
		}

		/// <summary>
		/// Endpoints under restapi/ on the base root. The ApiVersion2 constant only makes GetUrl
		/// add ?version=2, while ApiVersion4 is written straight into the getforms query.
		/// </summary>
		public class V3Urls
		{
			private const int ApiVersion2 = 2;
			private const int ApiVersion4 = 4;

			private readonly EndpointManager _parent;

			public string SyncInfoUrl => GetUrl("getsyncinfo");
			public string AddTaskUrl => GetUrl("addtask", ApiVersion2);
			public string AddTaskCommentUrl => GetUrl("addcomment", ApiVersion2);
			public string ContactsUrl => GetUrl("contacts");
			public string CatalogSyncUrl => GetUrl("catalogSync");
			public string CreateCatalogUrl => GetUrl("addcatalog", ApiVersion2);
			public string SearchTaskUrl => GetUrl("searchtasks");
			public string AddFormUrl => GetUrl("addform", ApiVersion2);
			/// <summary>
			/// The version goes inside the path, giving
			/// restapi/getforms?version=4&amp;withPartners=true, because passing 4 as the version
			/// argument would produce version=2.
			/// </summary>
			public string GetFormsUrl => GetUrl("getforms?version=" + ApiVersion4 + "&withPartners=true");
			public string SetSyncSettingsV2Url => GetUrl("setsyncsettingsv2");
			public string OrgMembersUrl => GetUrl("orgmembers");
			public string ChangeOrgMembersUrl => GetUrl("changeorgmembers", ApiVersion2);
			public string UploadFileUrl => GetUrl("upload");
			public string WriteLogUrl => GetUrl("writelog");
			public string SyncProcessResultUrl => GetUrl("syncprocessresult", ApiVersion2);

			public V3Urls(EndpointManager parent)
			{
				_parent = parent ?? throw new ArgumentNullException(nameof(parent));
			}

			public string GetTaskUrl(int taskId) => GetUrl($"v3/task/{taskId}");

			public string GetCatalogDataUrl(long catalogId, string query)
			{
				// The query is appended verbatim right after the id, so it must bring its own ? or
				// /; catalogId 7 with ?a=1 gives restapi/catalog/7?a=1.
				return GetUrl($"catalog/{catalogId}{query}");
			}

			public string GetCheckSyncUpdateUrl(string assemblyVersion)
			{
				return GetUrl("catalogUpdater?v=" + assemblyVersion);
			}

			public string GetSyncSettingsV2Url(int settingsVersion)
			{
				return GetUrl($"getsyncsettingsv2/{settingsVersion}");
			}

			public string GetBackupUrl(int offset)
			{
				return GetUrl($"taskbatch?offset={offset}");
			}

			private string GetUrl(string url, int? version = null)
			{
				return _parent.BuildRestApiUrl(url, version);
			}
		}

		/// <summary>
		/// Public v4 endpoints relative to the API root; for example, GetFormRegisterUrl(5) gives
		/// apiRoot/forms/5/register.
		/// </summary>
		public class V4Urls
		{
			private readonly EndpointManager _parent;

			public string ApiUrl => GetUrl("");
			public string OrgRolesUrl => GetUrl("roles");
			public string OrgRolesBulkUrl => GetUrl("roles/bulk");
			public string HRMPersonsUpdateUrl => GetUrl("members/hrm-update");
			public string FilesUrl => _parent.BuildFilesUrl("");

			public V4Urls(EndpointManager parent)
			{
				_parent = parent ?? throw new ArgumentNullException(nameof(parent));
			}

			public string GetUpdateOrgRoleUrl(int roleId) => GetUrl($"roles/{roleId}");

			public string GetUpdateCatalogSyncStatusUrl(int catalogId) => GetUrl($"catalogs/{catalogId}/status");

			public string GetFormRegisterUrl(int formId) => GetUrl($"forms/{formId}/register");

			private string GetUrl(string url)
			{
				return _parent.BuildPublicApiV4Url(url);
			}
		}
	}
}
