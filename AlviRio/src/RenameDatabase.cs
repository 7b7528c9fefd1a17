/*
 * Presents a database-rename operation as a business transaction. RenameDatabase exposes Prepare
 * and Save, which pass straight to the framework's InvokePrepare and InvokeSave. Both it and
 * RenameDatabaseServicedComponent name RenameDatabaseDataTransaction as the data object type. The
 * file adds no behaviour beyond routing these calls.
 */
using System;
using System.ComponentModel;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;
using Bridevel.Data;

namespace AlviRio
{
	[Serializable]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class RenameDatabase : BusinessTransaction
	{
		#region Constructors

		public RenameDatabase()
		{
		}

		public RenameDatabase(string databaseInstanceName) : base(databaseInstanceName)
		{
		}

		#endregion

		#region Data Object Type & Servicing Component Type

		/// <value>
		/// Returns the data object type for the object.
		/// </value>
		public override Type DataObjectType
		{
			get
			{
				return typeof(RenameDatabaseDataTransaction);
			}
		}
		
		/// <summary>
		/// The serviced component derives from ServicedTransaction, matching this class's
		/// BusinessTransaction base rather than the document bases used by the other types here.
		/// </summary>
		public override System.Type ServicedComponentType
		{
			get
			{
				return typeof(RenameDatabaseServicedComponent);
			}
		}
		
		#endregion
	
		#region Methods

		/// <summary>
		/// Takes no arguments, so anything the transaction needs must already be set on it before
		/// Prepare or Save runs.
		/// </summary>
		public virtual void Prepare()
		{
			InvokePrepare();
		}

		public virtual void Save()
		{
			InvokeSave();
		}

		#endregion
	}
	
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class RenameDatabaseServicedComponent : ServicedTransaction
	{
		/// <value>
		/// Returns the data object type required by the document.
		/// </value>
		public override Type DataObjectType
		{
			get
			{
				return typeof(RenameDatabaseDataTransaction);
			}
		}

        public RenameDatabaseServicedComponent()
        {
        }
	}

}
