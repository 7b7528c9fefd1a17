/*
 * Joins entries as key=value separated by '&', in enumeration order; an empty dictionary yields
 * "".
 */
using System.Collections.Generic;
using System.Linq;

namespace ZenleMex.Api
{
	public static class DictionaryExtensions
	{
		public static string ToQueryString(this IDictionary<string, string> query)
		{
			return string.Join("&", query.Select(pair => pair.Key + "=" + pair.Value));
		}
	}
}
