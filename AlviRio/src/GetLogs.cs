/*
 * Fronts the log-file listing service: it points the base class at GetLogsDataService and passes
 * Prepare and Execute to the base invoke methods. NewInputRow adds the GET_LOG_FILES row whose
 * INSTANCE_TYPE, FILTER and PATH the data service reads during execution.
 */
using System;
using System.ComponentModel;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;

namespace AlviRio
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Serializable]
	public class GetLogs : BusinessService
	{
		public GetLogs()
		{
		}

		public GetLogs(string databaseInstanceName)
			: base(databaseInstanceName)
		{
		}

		public override Type DataObjectType
		{
			get
			{
				return typeof(GetLogsDataService);
			}
		}

		public override Type ServicedComponentType
		{
			get
			{
				return typeof(GetLogsServicedComponent);
			}
		}

		public virtual void Prepare()
		{
			InvokePrepare();
		}

		public virtual void Execute()
		{
			InvokeExecute();
		}

		/// <summary>
		/// Only INSTANCE_NAME is set here, so the caller fills INSTANCE_TYPE and FILTER on the
		/// returned row. An unknown or unset type is listed from the BRIDEVEL path.
		/// </summary>
		public virtual DataRow NewInputRow(string instanceName)
		{
			DataRow dataRow = (DataRow)Tables["GET_LOG_FILES"].NewRow();

			dataRow["INSTANCE_NAME"] = instanceName;

			Tables["GET_LOG_FILES"].Rows.Add(dataRow);

			return dataRow;
		}
	} 

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class GetLogsServicedComponent : ServicedService
	{
		public override Type DataObjectType
		{
			get
			{
				return typeof(GetLogsDataService);
			}
		}

		public GetLogsServicedComponent()
		{
		}
	}
}
