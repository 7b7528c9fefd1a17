/*
 * Receiver is a serializable business document whose DataObjectType and ServicedComponentType
 * point the base class at ReceiverDataDocument and ReceiverServicedComponent. Its Browse, Find,
 * Exists, Load and Save methods each forward to the matching base Invoke call. Lookups wrap the
 * single receiver ID in an object array as the key.
 */
using System;
using System.EnterpriseServices;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Purchasing
{
	[Serializable]
	public class Receiver : BusinessDocument
	{
		public Receiver()
		{
		}

		public Receiver(string databaseInstanceName) : base(databaseInstanceName)
		{
		}

		public override Type DataObjectType
		{
			get
			{
				return typeof(ReceiverDataDocument);
			}
		}

		public override Type ServicedComponentType
		{
			get
			{
				return typeof(ReceiverServicedComponent);
			}
		}

		/// <summary>
		/// Passes 0 for both startRecord and maxRecords, leaving paging to whatever the base
		/// InvokeBrowse does with zeros.
		/// </summary>
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
		{
			return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0);
		}

		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords);
		}

		/// <summary>
		/// Find, Exists and Load take one key value, so a receiver is identified by its ID alone,
		/// matching the single ID key declared for RECEIVER.
		/// </summary>
		public virtual void Find(string receiverID)
		{
			InvokeFind(new object[] { receiverID });
		}

		public virtual bool Exists(string receiverID)
		{
			return InvokeExists(new object[] { receiverID });
		}

		public virtual void Load(string receiverID)
		{
			InvokeLoad(new object[] { receiverID });
		}

		public virtual void Save()
		{
			InvokeSave();
		}
	}

	/// <summary>
	/// Serviced counterpart that runs as a ServicedTransaction and binds to the same
	/// ReceiverDataDocument data type.
	/// </summary>
	public class ReceiverServicedComponent : ServicedTransaction
	{
		public override Type DataObjectType
		{
			get
			{
				return typeof(ReceiverDataDocument);
			}
		}
	}
}
