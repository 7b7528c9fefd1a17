using System;
using Bridevel.Data;

namespace AlviRio
{
	/// <summary>
	/// Flags indicating what audit actions to report on.
	/// </summary>
	[Flags]
	public enum AuditAction
	{
		/// <summary>
		/// ALL is zero, so it cannot be tested with a bitwise AND; it has to be compared for
		/// equality.
		/// </summary>
		ALL    = 0,
		INSERT = 1,
		UPDATE = 2,
		DELETE = 4,
		RPT_AUDIT = 8,
	}
}
