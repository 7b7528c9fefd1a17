/*
 * Six operator kinds; None comes first, so it is the default value.
 */
using System;

namespace ZenleMex.Api.Requests
{
	public enum OperatorId
	{
		None,
		Equals,
		LessThan,
		GreaterThan,
		IsIn,
		Range
	}

}
