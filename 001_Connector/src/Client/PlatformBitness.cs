using System;

namespace Connector.Client {
	/// <summary>
	/// Flags enum. Any equals x86 | x64 (0x01 | 0x02 = 0x03).
	/// </summary>
	[Flags]
	public enum PlatformBitness {
		Unknown = 0,
		x86 = 0x01,
		x64 = 0x02,
		Any = 0x03
	}
}
