/*
 * Keeps foreign data relations in an ArrayList in the order they were added, with lookup by
 * position or by parent table and relationship name. Add fills in a relationship name when none is
 * given, so every stored relation has a non-empty name. There is no uniqueness check, and the
 * nested enumerator passes list items through unchanged because the list holds the relations
 * directly.
 */
using System.Collections;
using System.ComponentModel;

namespace Bridevel.Data
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class ForeignDataRelations : IEnumerable
	{
		ArrayList		foreignDataRelationCollection = new ArrayList();

		public ForeignDataRelations()
		{
		}

		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public int Count
		{
			get {return foreignDataRelationCollection.Count;}
		}

		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public IEnumerator GetEnumerator()
		{
			return new ForeignDataRelationEnumerator(foreignDataRelationCollection.GetEnumerator());
		}

		public class ForeignDataRelationEnumerator : IEnumerator
		{
			private IEnumerator	enumerator;
			public ForeignDataRelationEnumerator(IEnumerator enumerator)
			{
				this.enumerator = enumerator;
			}

			// * * * * * * * * * * * * * * * * * * * * * * * * * * *
			public object Current
			{
				get
				{
					return enumerator.Current;
				}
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
		public ForeignDataRelation this[int index]
		{
			// Positions follow insertion order, from 0 to Count - 1; other values throw
			// ArgumentOutOfRangeException.
			get {return (ForeignDataRelation)foreignDataRelationCollection[index];}
		}

		//= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =
		public ForeignDataRelation this[string parentTableName, string relationshipName]
		{
			get
			{
				// Linear scan in insertion order with ordinal, case-sensitive matches on both
				// names; when duplicates exist the first one added wins, and no match returns
				// null.
				foreach (ForeignDataRelation foreignDataRelation in foreignDataRelationCollection)
				{
					if (foreignDataRelation.ParentTableName == parentTableName && foreignDataRelation.RelationshipName == relationshipName)
					{
						return foreignDataRelation;
					}
				}
				return null;
			}
		}

		//= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =
		public ForeignDataRelation Add(string parentTableName, string relationshipName, string dataspaceName, string tableName)
		{
			ForeignDataRelation foreignDataRelation;

			if (relationshipName == null || relationshipName.Length == 0)
			{
				string defaultedRelationshipName;

				// A null or empty name becomes dataspace and table joined by a colon: dataspace
				// "SALES" and table "ORDERS" give "SALES:ORDERS", which is the name to pass to the
				// two-key indexer later.
				defaultedRelationshipName = dataspaceName + ":" + tableName;
				foreignDataRelation = new ForeignDataRelation(parentTableName,defaultedRelationshipName,dataspaceName,tableName);
				foreignDataRelationCollection.Add(foreignDataRelation);
			}
			else
			{
				foreignDataRelation = new ForeignDataRelation(parentTableName,relationshipName,dataspaceName,tableName);
				foreignDataRelationCollection.Add(foreignDataRelation);
			}
			return foreignDataRelation;
		}
	}
}
