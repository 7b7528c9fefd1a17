/*
 * Builds a OneSDataFile from a source: Path sources use the database file, Server sources the
 * server and database name, both with the source's user and password; null throws
 * ArgumentNullException, any other type NotSupportedException.
 */
using System;
using Connector.Interfaces;

namespace TalraVan.Models.Settings
{
	public static class OneSDataSourcesExtension
	{
		public static OneSDataFile CreateOneSDataFile(this OneSDataSource source)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));

			switch (source.SourceType)
			{
				case OneSDataSourceType.Path:
					return OneSDataFile.CreateForFile(source.DatabaseFile, source.User, source.Password);

				case OneSDataSourceType.Server:
					return OneSDataFile.CreateForServer(source.DatabaseServer, source.DatabaseName, source.User, source.Password);

				default:
					throw new NotSupportedException();
			}
		}
	}
}
