/*
 * A ServicedComponent that requires a transaction and implements IReportData. It passes each
 * Execute to a data object created from DataObjectType. On success it calls SetComplete; on any
 * exception it calls SetAbort and rethrows.
 */
using System;
using System.ComponentModel;
using System.EnterpriseServices;

using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.ReportLogic
{
	[Transaction(TransactionOption.Required)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class ReportServicedData: ServicedComponent, IReportData
	{
		public virtual IReportData CreateDataObject()
		{
			Type dataObjectType=this.DataObjectType;
			if (dataObjectType!=null)
			{
				// Activator needs a public parameterless constructor. The cast throws
				// InvalidCastException if the type does not implement IReportData.
				return (IReportData)Activator.CreateInstance(dataObjectType);
			}
			return null;
		}

		public virtual Type DataObjectType
		{
			get{return null;}
		}

		public DataSet Execute(string databaseInstanceName, ReportFilter[] reportFilters, ReportSortColumn[] reportSortColumns)
		{			
			DataSet result=null;
			
			try
			{
				// With the default null DataObjectType, CreateDataObject returns null and this
				// call throws inside the try. The transaction is then aborted and the exception
				// propagates.
				result=this.CreateDataObject().Execute(databaseInstanceName, reportFilters, reportSortColumns);
			}
			catch (Exception)
			{
				ContextUtil.SetAbort();
				// A bare throw keeps the original exception and stack trace after voting to abort.
				throw;
			}

			ContextUtil.SetComplete();
			return result;
		}

		public DataSet Execute(string databaseInstanceName, ReportFilter[] reportFilters, ReportSortColumn[] reportSortColumns, bool nativeSyntax)
		{			
			DataSet result=null;
			
			try
			{
				result=this.CreateDataObject().Execute(databaseInstanceName, reportFilters, reportSortColumns, nativeSyntax);
			}
			catch (Exception)
			{
				ContextUtil.SetAbort();
				throw;
			}

			ContextUtil.SetComplete();
			return result;
		}
	}
}
