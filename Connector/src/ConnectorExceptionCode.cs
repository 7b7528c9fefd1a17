namespace Connector {
	/// <summary>
	/// Categories for connector failures.
	/// </summary>
	public enum ConnectorExceptionCode {
		Timeout,
		Processing,
		CommandError,
		Fatal,

		/// <summary>
		/// no free connector process within the wait time (= Timeout)
		/// </summary>
		ConnectorProcessIsBusy = Timeout
	}
}
