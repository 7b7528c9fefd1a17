/*
 * Forwards report execution from remote clients. Each overload splits the tab-separated instance
 * string and checks the database with fields 0 and 1. It then creates an IReportData from fields 2
 * and 3 and calls it with the name rebuilt as field 1, a semicolon, field 0. Fewer than four
 * fields throws IndexOutOfRangeException.
 */
using System;
using System.Runtime.Remoting;
using System.EnterpriseServices;
using System.ComponentModel;
using Bridevel.Data;
using Bridevel.ReportLogic;

namespace Bridevel.DataLogic
{
	/// <summary>
	/// Provides Access to Report Objects from Remote Clients
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public sealed class RemoteReportServicer : RemoteServicer, IReportData
	{
		/// <summary>
		/// Overwritten by each Execute call before use.
		/// </summary>
		private IReportData dataObject;

		public RemoteReportServicer()
		{
		}

		public DataSet Execute(string databaseInstanceName, ReportFilter[] reportFilters, ReportSortColumn[] reportSortColumns)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			PreInitialize(instanceArray[0], instanceArray[1]);
			dataObject = (IReportData)DataObject.Create(instanceArray[2], instanceArray[3]);
			// Filters and sort columns are passed through unchanged; their interpretation belongs
			// to the created object.
			return dataObject.Execute(instanceArray[1] + ";" + instanceArray[0], reportFilters, reportSortColumns);
		}

		public DataSet Execute(string databaseInstanceName, ReportFilter[] reportFilters, ReportSortColumn[] reportSortColumns, bool nativeSyntax)
		{
			string[] instanceArray = databaseInstanceName.Split('\t');
			PreInitialize(instanceArray[0], instanceArray[1]);
			dataObject = (IReportData)DataObject.Create(instanceArray[2], instanceArray[3]);
			// Same sequence as the other overload, also forwarding nativeSyntax as given.
			return dataObject.Execute(instanceArray[1] + ";" + instanceArray[0], reportFilters, reportSortColumns, nativeSyntax);
		}
	}
}
