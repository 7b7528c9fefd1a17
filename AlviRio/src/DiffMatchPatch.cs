namespace AlviRio {
	/// <summary>
	/// Match states used during comparison; Unknown marks a result not yet settled.
	/// </summary>
	internal enum DiffStatus {
		Matched = 1,
		NoMatch = -1,
		Unknown = -2
	}

	/// <summary>
	/// Diff / compare type.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public enum DiffLevel {
		/// <summary>
		/// Ordered from least to most difference, so the values can be compared numerically.
		/// </summary>
		Identical = 0,
		Insignificant = 1,
		Different = 2
	}
	
	/// <summary>
	/// Diff result span status.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public enum DiffResultSpanStatus {
		NoChange = 0,
		Replace = 1,
		DeleteSource = 2,
		AddDestination = 3
	}
	
	/// <summary>
	/// Diff engine level is an indication of the complexity (and performance) of the diff engine.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public enum DiffEngineLevel {
		/// <summary>
		/// Higher values are slower but produce a more exact result.
		/// </summary>
		FastImperfect = 0,
		Medium = 1,
		SlowPerfect = 2
	}
}
