/*
 * Fetches report rows through a data object. CreateDataObject builds it, and its Execute receives
 * a session instance name plus the current filter and sort collections as arrays. Each run
 * replaces the held DataSet and disposes the old one. Subclasses supply DataObjectType and
 * ReportDocumentType. SessionInstanceName packs login and type details into the instance name when
 * remoting is requested.
 */
using System;
using System.ComponentModel;

using Bridevel.Data;
using Bridevel.BusinessLogic;

namespace Bridevel.ReportLogic
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class ReportContentFromSchema: ReportContent
	{
		private string databaseInstanceName;
		protected DataSet dataSet;

		private ReportFilterCollection reportFilterCollection=new ReportFilterCollection();
		private ReportSortColumnCollection reportSortColumnCollection=new ReportSortColumnCollection();

		public ReportContentFromSchema(string databaseInstanceName)
		{
			this.databaseInstanceName=databaseInstanceName;
		}

		public override void Dispose()
		{
			if (this.dataSet!=null)
			{
				this.dataSet.Dispose();
			}
			base.Dispose();
		}

		/// <summary>
		/// By default the data object is a RemoteReportServicer; override this to use a different
		/// IReportData.
		/// </summary>
		public virtual IReportData CreateDataObject()
		{
			return new Bridevel.DataLogic.RemoteReportServicer();
		}

		public virtual object CreateReportDocument()
		{
			Type reportDocumentType=this.ReportDocumentType;
			if (reportDocumentType!=null)
			{
				// The assembly name is cut at its first comma to get the simple name. For example,
				// "Acme.Reports, Version=..., Culture=..." becomes "Acme.Reports".
				return Dbms.CreateObject(reportDocumentType.FullName, reportDocumentType.Assembly.FullName.Substring(0, reportDocumentType.Assembly.FullName.IndexOf(',')), null);
			}

			return null;
		}
		
		[Browsable(false)]
		public virtual Type DataObjectType
		{
			get{return null;}
		}

		[Browsable(false)]
		public virtual Type ServicedComponentType
		{
			get{return null;}
		}

		[Browsable(false)]
		public virtual Type ReportDocumentType
		{
			get{return null;}
		}
		
		public override DataSet DataSet
		{
			get{return this.dataSet;}
		}

		public ReportFilterCollection Filters
		{
			get{return this.reportFilterCollection;}
		}

		public ReportSortColumnCollection Sorts
		{
			get{return this.reportSortColumnCollection;}
		}

		public string DatabaseInstanceName
		{
			get{return this.databaseInstanceName;}
		}

		public override void Execute()
		{
			this.InvokeExecute();
		}

		public override void Execute(bool nativeSyntax)
		{
			this.InvokeExecute(nativeSyntax);
		}

		protected void InvokeExecute()
		{
			IReportData reportData=this.CreateDataObject();
			// If an override returns null, nothing runs and the previous DataSet stays in place.
			if (reportData!=null)
			{
				// The new DataSet is fetched before the old one is disposed. If Execute throws,
				// the previous data is still available.
				DataSet newDataSet=reportData.Execute(this.SessionInstanceName(this.databaseInstanceName), this.reportFilterCollection.ToArray(), this.reportSortColumnCollection.ToArray());
				if (this.dataSet!=null)
				{
					this.dataSet.Dispose();
				}
				this.dataSet=newDataSet;
			}
		}

		protected void InvokeExecute(bool nativeSyntax)
		{
			IReportData reportData=this.CreateDataObject();
			if (reportData!=null)
			{
				DataSet newDataSet=reportData.Execute(this.SessionInstanceName(this.databaseInstanceName), this.reportFilterCollection.ToArray(), this.reportSortColumnCollection.ToArray(), nativeSyntax);
				if (this.dataSet!=null)
				{
					this.dataSet.Dispose();
				}
				this.dataSet=newDataSet;
			}
		}

		protected string SessionInstanceName(string databaseInstanceName)
		{
			if (BusinessObject.RemotingRequested)
			{
				// The login group prefixes the name with a colon: group "G" and instance "DB1"
				// give "G:DB1". A null or empty group leaves "DB1".
				string loginInstanceName=(BusinessObject.LoginInstanceGroup==null || BusinessObject.LoginInstanceGroup.Length==0)?
					databaseInstanceName:
					BusinessObject.LoginInstanceGroup + ":" + databaseInstanceName;
				// Joins four tab-separated fields: login token, instance name, data object type
				// full name, and assembly simple name.
				return BusinessObject.LoginToken + "\t" +
					loginInstanceName + "\t" +
					this.DataObjectType.FullName + "\t" +
					this.DataObjectType.Assembly.FullName.Substring(0, this.DataObjectType.Assembly.FullName.IndexOf(','));
			}
			else
			{
				return databaseInstanceName;
			}
		}
	}
}
