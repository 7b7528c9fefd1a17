/*
 * Keeps a Table's relationships in a SortedList keyed by
 * "childDataspace/childTable/relationshipName", so enumeration and integer indexing follow key
 * order rather than insertion order. Add builds each Relationship with this collection's table and
 * stores it under that key, the string indexer rebuilds the same key to find it, and Remove
 * matches only the last key segment. The nested enumerator unwraps each DictionaryEntry so callers
 * iterate Relationship objects directly.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace Bridevel.Data
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class Relationships : IEnumerable
	{
		private Table table;
		private SortedList relationshipCollection = new SortedList();

		public Relationships(Table table)
		{
			this.table = table;
		}

		/// <summary>
		/// Takes the bare relationship name, while entries are stored under the composite key, so
		/// every entry whose key ends in that name is removed.
		/// </summary>
		public void Remove(string relationshipName)
		{
			// Remove the Relationship from the relationship list
			for (int i = relationshipCollection.Count - 1; i >= 0; i--)
			{
				// Splitting into at most three parts keeps any '/' inside the relationship name in
				// the last part, e.g. "DS/ORDERS/FK/A" gives "DS", "ORDERS" and "FK/A". Walking
				// from the end means RemoveAt never shifts an entry that has not been checked yet.
				string[] keyParts = ((string)relationshipCollection.GetKey(i)).Split(new char[] {'/'}, 3);
				if (keyParts.Length == 3 && keyParts[2] == relationshipName)
					relationshipCollection.RemoveAt(i);
			}
		}

		public int Count
		{
			get
			{
				return relationshipCollection.Count;
			}
		}

		public IEnumerator GetEnumerator()
		{
			return(new RelationshipEnumerator(relationshipCollection.GetEnumerator()));
		}

		#region IEnumerator nested class
		public class RelationshipEnumerator : IEnumerator
		{
			private IEnumerator enumerator;

			public RelationshipEnumerator(IEnumerator enumerator)
			{
				this.enumerator = enumerator;
			}

			public object Current
			{
				get {return((DictionaryEntry)enumerator.Current).Value;}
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
		
		/// <summary>
		/// SortedList.Add throws ArgumentException when the same dataspace, table and name key
		/// already exists, so a duplicate is rejected rather than replacing the first entry.
		/// </summary>
		public Relationship Add(string relationshipName, string childDataspaceName, string childTableName, string[] childColumnNames, string parentDataspaceName, string parentTableName, string[] parentColumnNames, string indexName, string documentation)
		{
			// Create the new Relationship object
			Relationship relationship = new Relationship(table, relationshipName,
				childDataspaceName, childTableName, childColumnNames, parentDataspaceName, parentTableName, parentColumnNames, indexName, documentation);
			
			// Add the Relationship to the Relationships list
			relationshipCollection.Add(childDataspaceName + "/" + childTableName + "/" + relationshipName, relationship);

			return relationship;
		}

		public Relationship this[string childDataspaceName, string childTableName, string relationshipName]
		{
			get
			{
				// Returns null when no entry has this key.
				return((Relationship)relationshipCollection[childDataspaceName + "/" + childTableName + "/" + relationshipName]);
			}
		}

		public Relationship this[int Index]
		{
			get
			{
				// The index is a position in key order; out-of-range values throw
				// ArgumentOutOfRangeException.
				return((Relationship)relationshipCollection.GetByIndex(Index));
			}
		}

		public Table Table
		{
			get {return(table);}
		}
	}
}
