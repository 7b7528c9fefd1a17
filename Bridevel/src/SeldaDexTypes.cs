namespace Bridevel
{
	/// <summary>The verb of a business object document (BOD).</summary>
	public enum SeldaDexVerbType
	{
		Sync,
		Process,
		Acknowledge,
		Get,
		Show,
		Load,
		Post,
	}

	/// <summary>The action code of a BOD.</summary>
	public enum SeldaDexActionType
	{
		Add,
		Change,
		Delete,
		Replace,
		Update,
		Accepted,
		Rejected,
	}

	/// <summary>The level (tenant, accounting entity, site/location) a BOD noun is published at.</summary>
	public enum SeldaDexNounGranularity
	{
		Tenant,
		Entity,
		Location,
	}
}
