/*
 * Keeps the indexes of one table in a SortedList keyed by index name. Add passes the collection's
 * table to each new Index, and enumeration and the integer indexer follow sorted name order. The
 * nested enumerator returns the Index values rather than the key/value pairs.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace Bridevel.Data
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class Indexes : IEnumerable
	{
		Table		table;
		SortedList	indexCollection = new SortedList();

		public Indexes(Table table)
		{
			this.table = table;
		}

		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public void Remove(string indexName)
		{
			// Removing a name that is not present does nothing.
			indexCollection.Remove(indexName);
		}

		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public int Count
		{
			get {return indexCollection.Count;}
		}

		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public IEnumerator GetEnumerator()
		{
			return new IndexEnumerator(indexCollection.GetEnumerator());
		}

		public class IndexEnumerator : IEnumerator
		{
			private IEnumerator	enumerator;
			public IndexEnumerator(IEnumerator enumerator)
			{
				this.enumerator = enumerator;
			}

			// * * * * * * * * * * * * * * * * * * * * * * * * * * *
			public object Current
			{
				get {return ((DictionaryEntry)enumerator.Current).Value;}
			}
			public bool MoveNext()
			{
				return enumerator.MoveNext();
			}
			public void Reset()
			{
				enumerator.Reset();
			}
		}

		//= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =
		public Index Add(string indexName, Boolean isUnique, string[] columnNames, string documentation)
		{
			Index		index = new Index(table,indexName,isUnique,columnNames,documentation);

			// A name already present makes SortedList.Add throw ArgumentException, leaving the
			// existing index in place.
			indexCollection.Add(indexName,index);
			return index;
		}

		//= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =
		public Index this[string indexName]
		{
			// Returns null for an unknown name.
			get {return (Index)indexCollection[indexName];}
		}

		//= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =
		public Index this[int Index]
		{
			// Positions run from 0 to Count - 1 in sorted name order; anything else throws
			// ArgumentOutOfRangeException.
			get {return (Index)indexCollection.GetByIndex(Index);}
		}

		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public Table Table
		{
			get {return table;}
		}
	}
}
