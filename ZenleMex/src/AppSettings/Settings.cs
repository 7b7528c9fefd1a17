/*
 * Loads connection, proxy and support-form settings from a key=value file as soon as an instance
 * is built, and writes every key back on Save. Read and Save catch and log all exceptions instead
 * of throwing. Clear drops the login and secret key, then saves. SetSupportForm fills in a default
 * form id chosen by the server host's cluster.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Utils;

namespace ZenleMex.AppSettings
{
	public class Settings
	{
		/// <summary>
		/// If the file is missing, every property stays null.
		/// </summary>
		public Settings() => Read();

		private static class ParamNames
		{
			public const string SecretKey = "secretKey";
			public const string Login = "login";
			public const string SupportFormId = "supportForm";
			public const string ProxyAddr = "proxy_addr";
			public const string ProxyPort = "proxy_port";
			public const string ProxyUser = "proxy_user";
			public const string ProxyPass = "proxy_pass";
			public const string ServerUrl = "server_url";
		}

		public string Server { get; set; }
		public string SecretKey { get; set; }
		public string Login { get; set; }
		public string ProxyIp { get; set; }
		public string ProxyPort { get; set; }
		public string ProxyUserName { get; set; }
		public string ProxyPassword { get; set; }
		public int? SupportFormId { get; set; }
		public void Read()
		{
			if ( !File.Exists( Util.SettingsFileName ) ) return;
			try
			{
				var lines = File.ReadAllLines( Util.SettingsFileName );
				// Each line is split at its first '=' only, so "login=a=b" gives key "login" and
				// value "a=b". Lines without '=' are dropped. A duplicate key makes ToDictionary
				// throw, which is logged below and leaves every property from this read unset.
				var settings = lines.Select( line => line.Split( new[] { '=' }, 2 ) )
					.Where( spl => spl.Length >= 2 )
					.ToDictionary( spl => spl[ 0 ], spl => spl[ 1 ] );
				if ( settings.ContainsKey( ParamNames.SecretKey ) ) SecretKey = settings[ ParamNames.SecretKey ];
				if ( settings.ContainsKey( ParamNames.Login ) ) Login = settings[ ParamNames.Login ];
				// Only a positive integer is taken; an empty or zero value leaves SupportFormId
				// null.
				if ( settings.ContainsKey( ParamNames.SupportFormId ) && int.TryParse( settings[ ParamNames.SupportFormId ], out var supportFormId ) &&
					supportFormId > 0 )
					SupportFormId = supportFormId;
				if ( settings.ContainsKey( ParamNames.ProxyAddr ) ) ProxyIp = settings[ ParamNames.ProxyAddr ];
				if ( settings.ContainsKey( ParamNames.ProxyPort ) ) ProxyPort = settings[ ParamNames.ProxyPort ];
				if ( settings.ContainsKey( ParamNames.ProxyUser ) ) ProxyUserName = settings[ ParamNames.ProxyUser ];
				if ( settings.ContainsKey( ParamNames.ProxyPass ) ) ProxyPassword = settings[ ParamNames.ProxyPass ];
				if ( settings.ContainsKey( ParamNames.ServerUrl ) )
				{
					var serverValue = settings[ ParamNames.ServerUrl ];
					// A server value matching the hard-coded main address, compared
					// case-insensitively, is stored as null and the file is rewritten at once.
					// Keys read above are already set, so the rewrite keeps them.
					if ( serverValue?.Equals( "https://pyrus.com/", StringComparison.OrdinalIgnoreCase ) == true )
					{
						Server = null;
						Save();
					}
					else
						Server = serverValue;
				}
			}
			catch ( Exception ex )
			{
				Logger.Error( ex );
			}
		}

		public void Save()
		{
			// Every key is always written, and null values come out empty, as in "login=". Reading
			// them back gives empty strings, except supportForm, which fails to parse and stays
			// null.
			var settings = new Dictionary<string, string>
			{
				[ ParamNames.Login ] = Login,
				[ ParamNames.SecretKey ] = SecretKey,
				[ ParamNames.SupportFormId ] = SupportFormId.ToString(),
				[ ParamNames.ProxyAddr ] = ProxyIp,
				[ ParamNames.ProxyPort ] = ProxyPort,
				[ ParamNames.ProxyUser ] = ProxyUserName,
				[ ParamNames.ProxyPass ] = ProxyPassword,
				[ ParamNames.ServerUrl ] = Server
			};
			try
			{
				File.WriteAllLines( Util.SettingsFileName, settings.Select( x => string.Format( "{0}={1}", x.Key, x.Value ) ) );
			}
			catch ( Exception ex )
			{
				Logger.Error( ex );
			}
		}

		public void Clear()
		{
			try
			{
				Login = null;
				SecretKey = null;
				Save();
			}
			catch ( Exception ex )
			{
				Logger.Error( ex );
			}
		}

		/// <summary>
		/// An existing SupportFormId is never overwritten, and an unknown cluster leaves it
		/// unchanged.
		/// </summary>
		public void SetSupportForm( string baseUrl )
		{
			var cluster = GetLorlerexClusterId( baseUrl );
			if ( cluster == LorlerexClusterId.Main )
			{
				if ( !SupportFormId.HasValue )
					SupportFormId = 2429428;
			}
			else if ( cluster == LorlerexClusterId.European )
			{
				if ( !SupportFormId.HasValue )
					SupportFormId = 13810223;
			}
		}

		private static LorlerexClusterId GetLorlerexClusterId( string url )
		{
			// The host must match exactly, so the European subdomain host does not satisfy this
			// first check.
			if ( CheckCluster( "pyrus.com", url ) )
				return LorlerexClusterId.Main;
			if ( CheckCluster( "s.pyrus.com", url ) )
				return LorlerexClusterId.European;
			return LorlerexClusterId.Unknown;
		}
		private static bool CheckCluster( string clusterBaseUrl, string url )
		{
			if ( string.IsNullOrEmpty( url ) )
				return false;
			// A non-empty relative or malformed URL makes the Uri constructor throw here, and
			// nothing in this class catches it.
			var uri = new Uri( url );
			return uri.Host.Equals( clusterBaseUrl, StringComparison.OrdinalIgnoreCase );
		}
	}
}
