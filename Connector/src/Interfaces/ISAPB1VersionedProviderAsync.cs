namespace Connector.Interfaces
{
	/// <summary>
	/// SAP Business One 9 connectors (ConnectorFactory picks the module by this interface)
	/// </summary>
	public interface ISAPB1v9ProviderAsync : ISAPB1ProviderAsync
	{
	}

	/// <summary>
	/// SAP Business One 10 connectors
	/// </summary>
	public interface ISAPB1v10ProviderAsync : ISAPB1ProviderAsync
	{
	}
}
