using System;

namespace Connector.Interfaces {
	/// <summary>
	/// Connection is typed as object, so callers must cast it. Disposing releases whatever it
	/// holds.
	/// </summary>
	public interface IOneSConnection: IDisposable {
		object Connection { get; }
	}
}
