/*
 * Base class for report content. It raises progress through the Progress event and has virtual
 * Prepare, Execute and DataSet members for subclasses to override. The base versions of these
 * members do nothing, and DataSet returns null. SendProgress lets a handler ask the running report
 * to stop.
 */
using System;
using System.ComponentModel;

using Bridevel.Data;
using Bridevel.BusinessLogic;

namespace Bridevel.ReportLogic
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class ReportContent
	{
		public event ProgressEventHandler Progress;

		public ReportContent()
		{
		}

		public virtual void Dispose()
		{
		}

		/// <summary>
		/// Builds the args, raises Progress, and returns whatever Cancel value the handlers leave
		/// on the args. A caller in a loop can check it after each step and stop when it is set.
		/// </summary>
		public bool SendProgress(string statusText, int currentCount, int maxCount)
		{
			ProgressEventArgs pea=new ProgressEventArgs(statusText, currentCount, maxCount);

			this.OnProgress(pea);

			return pea.Cancel;
		}

		public bool SendProgress(string statusText, string statusText2, int currentCount, int maxCount)
		{
			ProgressEventArgs pea=new ProgressEventArgs(statusText, statusText2, currentCount, maxCount);

			this.OnProgress(pea);

			return pea.Cancel;
		}

		protected virtual void OnProgress(ProgressEventArgs e)
		{
			if (this.Progress!=null)
			{
				this.Progress(this, e);
			}
		}
		
		public virtual DataSet DataSet
		{
			get{return null;}
		}

		public virtual void Prepare()
		{
		}

		public virtual void Execute()
		{
		}

		public virtual void Execute(bool nativeSyntax)
		{
		}
	}
}
