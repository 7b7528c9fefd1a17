/*
 * Lazily creates one shared SyncItemsContainer on first access and returns it afterwards.
 */
using TalraVan.Models;

namespace TalroRio.Models
{
	class SyncItemsContainerHolder
	{
		private static SyncItemsContainer _holder;
		public static SyncItemsContainer Instance
		{
			get { return _holder ?? (_holder = new SyncItemsContainer()); }
		}
	}
}
