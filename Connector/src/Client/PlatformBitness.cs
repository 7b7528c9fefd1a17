using System;

namespace Connector.Client {
	/// <summary>
	/// Bit values: Any equals x86 | x64 (0x01 | 0x02 = 0x03). No [Flags]: with the other
	/// spellings below (several zero names) flag formatting would print lists like "None, NA, X86".
	/// </summary>
	public enum PlatformBitness {
		Unknown = 0,
		x86 = 0x01,
		x64 = 0x02,
		Any = 0x03,

		// Other spellings read by callers; same values, so stored names and JSON numbers read
		// back as the same bitness (ToString may give any spelling of a value).
		None = Unknown,
		NA = Unknown,
		X86 = x86,
		BitnessX86 = x86,
		Bitness32 = x86,
		Arch32 = x86,
		MicrosoftDirectComPlus = x86,
		X64 = x64,
		BitnessX64 = x64,
		x86_64 = x64,
		Both = Any,
		DualMode = Any,
		Auto = Any,
		platform_BitnessAll = Any
	}
}
