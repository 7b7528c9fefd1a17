using System;

namespace Connector.Interfaces {
	/// <summary>
	/// Connection is the COM connection, used late-bound (dynamic). Disposing releases whatever it
	/// holds.
	/// </summary>
	public interface IOneSConnection: IDisposable {
		dynamic Connection { get; }
	}
}
