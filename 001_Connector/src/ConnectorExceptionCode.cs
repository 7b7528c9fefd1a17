namespace Connector {
	/// <summary>
	/// Categories for connector failures.
	/// </summary>
	public enum ConnectorExceptionCode {
		Timeout,
		Processing,
		CommandError,
		Fatal
	}
}
