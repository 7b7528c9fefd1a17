using TalraVan.Models;
using System.Threading.Tasks;

namespace ZenleMex.Storage.LocalState
{
	/// <summary>
	/// Describes operations on some persisted state stored locally
	/// </summary>
	public interface ILocalState
	{

		/// <summary>
		/// Sets syncson alert task id
		/// </summary>
		Task SetSyncAlertTaskId(SyncId syncId, int taskId);

		/// <summary>
		/// Finds previosly saved syncson alert task id
		/// </summary>
		Task<int?> FindSyncAlertTaskId(SyncId syncId);
	}
}
