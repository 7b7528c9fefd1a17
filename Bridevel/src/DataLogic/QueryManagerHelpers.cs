using System.ComponentModel;
using Bridevel.Data;

namespace Bridevel.DataLogic
{
	/// <summary>
	/// 	<para>This class defines the query manager helpers object.</para>
	/// </summary>
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	public class QueryManagerHelpers
	{
		/// <summary>
		/// 	<para>This property contains the instance group supplied when the query
		/// manager was instantiated.</para>
		/// </summary>
		/// <value>
		/// 	<para>The supplied instance group's name.</para>
		/// </value>
		public static string InstanceGroupName
		{
			get
			{
				// A null, empty or "_default" group name is reported as no group.
				string instanceGroupName = Dbms.GetInstanceGroupName();
				if (instanceGroupName == null || instanceGroupName.Length <= 0 || instanceGroupName == "_default")
				{
					return string.Empty;
				}
				return instanceGroupName;
			}
		}

		/// <summary>
		/// 	<para>This property contains the instance group string.</para>
		/// </summary>
		/// <value>
		/// 	<para>The instance group name with a colon character following.</para>
		/// </value>
		public static string InstanceGroupString
		{
			get
			{
				// For example, group "east" gives "east:"; no group gives an empty string and so
				// no prefix.
				string encoded = InstanceGroupName;
				if (encoded.Length == 0)
					return string.Empty;
				return string.Format("{0}:",encoded);
			}
		}

		/// <summary>
		/// 	<para>This method strips off any instance group prefix (i.e. instanceGroup:)
		/// and token suffix (i.e. ;token) and returns the simple instance name.</para>
		/// </summary>
		public static string SimpleInstanceName(string instanceName)
		{
			// A name without ';' is returned unchanged.
			if (!instanceName.Contains(";"))
				return instanceName;
			string[] parts = instanceName.Split(new char[] { ';' });
			if (parts == null || parts.Length <= 0 || !parts[0].Contains(":"))
				return parts[0];
			// For example, "east:Sales;abc" gives "east:Sales" after the first split and "Sales"
			// here.
			string[] moreParts = parts[0].Split(new char[] { ':' });
			return moreParts[1];
		}
	}
}
