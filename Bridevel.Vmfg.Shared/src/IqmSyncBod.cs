/*
 * Business document whose Load overloads forward to the base InvokeLoad calls. Its two type
 * properties tell the base class to use IqmSyncBodDataDocument and IqmSyncBodServicedComponent.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
	// BUSINESS DOCUMENT

	[Serializable]
	internal class IqmSyncBod : BusinessDocument
	{
		// constructors

		public IqmSyncBod() : base()
		{
		}

		public IqmSyncBod(string databaseInstanceName) : base(databaseInstanceName)
		{
		}


		// virtuals

		public override Type DataObjectType
		{
			get
			{
				return typeof(IqmSyncBodDataDocument);
			}
		}

		public override Type ServicedComponentType
		{
			get
			{
				return typeof(IqmSyncBodServicedComponent);
			}
		}


		// business methods

		public virtual void Load()
		{
			InvokeLoad();
		}

		/// <summary>
		/// Passes startRecord and maxRecords straight through to the paged base load.
		/// </summary>
		public virtual void Load(int startRecord, int maxRecords)
		{
			InvokeLoad(startRecord, maxRecords);
		}

	}

	// SERVICED COMPONENT

	internal class IqmSyncBodServicedComponent : ServicedDocument
	{
		// virtual properties

		public override Type DataObjectType
		{
			get
			{
				return typeof(IqmSyncBodDataDocument);
			}
		}


		// constructors

		public IqmSyncBodServicedComponent() : base()
		{
		}
	}
}
