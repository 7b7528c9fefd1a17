/*
 * Holds one dataspace's tables, keyed by table name in a SortedList, so enumeration and positional
 * access follow the key order. Add creates each Table with this collection's dataspace and stores
 * it under its name. TableEnumerator unwraps the list's key/value entries so foreach returns Table
 * objects.
 */
namespace Bridevel.Data
{
	using System;
	using System.Collections;
	using System.ComponentModel;

	using System.Data.Common;

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class Tables : IEnumerable
	{
		/// <summary>
		/// Every table created through Add receives this dataspace.
		/// </summary>
		public Tables(Dataspace dataspace)
		{
			this.dataspace = dataspace;
		}

		#region TableEnumerator
		/// <summary>
		/// Turns the SortedList's DictionaryEntry items into their Table values, so callers iterate
		/// over tables and not key/value pairs.
		/// </summary>
		public class TableEnumerator : IEnumerator
		{
			private IEnumerator enumerator;
			
			public TableEnumerator(IEnumerator enumerator)
			{
				this.enumerator = enumerator;
			}

			public Object Current
			{
				get
				{
					// Only the entry's Value, which is the Table, is returned; the name key is
					// dropped.
					return ((DictionaryEntry)enumerator.Current).Value;
				}
			}

			public bool MoveNext()
			{
				return(enumerator.MoveNext());
			}

			public void Reset()
			{
				enumerator.Reset();
			}
		}
		#endregion

		private Bridevel.Data.Dataspace dataspace;
		/// <summary>
		/// Sorted by table name with the default comparer. Positions used by the int indexer change
		/// as tables are added or removed.
		/// </summary>
		private System.Collections.SortedList tableCollection = new System.Collections.SortedList();

		/// <summary>
		/// Removing a name that is not present leaves the list unchanged.
		/// </summary>
		public void Remove(string tableName)
		{
			this.tableCollection.Remove(tableName);
		}

		public int Count
		{
			get
			{
				return this.tableCollection.Count;
			}
		}

		public IEnumerator GetEnumerator()
		{
			return(new TableEnumerator(tableCollection.GetEnumerator()));
		}

		/// <summary>
		/// SortedList.Add throws ArgumentException for a name already present, and
		/// ArgumentNullException for a null name.
		/// </summary>
		public Bridevel.Data.Table Add(string tableName, string documentation, string sqlCommand)
		{
			Bridevel.Data.Table newTable = new Bridevel.Data.Table(this.dataspace, tableName, documentation, sqlCommand);
			tableCollection.Add(tableName, newTable);
			return(newTable);
		}

		/// <summary>
		/// Returns null for an unknown name instead of throwing.
		/// </summary>
		public Bridevel.Data.Table this[string tableName]
		{
			get
			{
				return((Bridevel.Data.Table)tableCollection[tableName]);
			}
		}

		/// <summary>
		/// Index is a position in name order, from 0 to Count - 1. GetByIndex throws
		/// ArgumentOutOfRangeException outside that range.
		/// </summary>
		public Bridevel.Data.Table this[int Index]
		{
			get
			{
				return((Bridevel.Data.Table)tableCollection.GetByIndex(Index));
			}
		}

		public Dataspace Dataspace
		{
			get
			{
				return(this.dataspace);
			}
		}
	}
}
