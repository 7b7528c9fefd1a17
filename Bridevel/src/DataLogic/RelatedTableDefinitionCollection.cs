/*
 * Keeps an ordered list of RelatedTableDefinition objects. Callers can enumerate them, read one by
 * position, or find one by relationship name. Entries are only created through Add. When no
 * relationship name is given, Add builds one from the dataspace and table names, so every entry
 * has a non-empty name.
 */
using System.Collections;

namespace Bridevel.DataLogic
{
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class RelatedTableDefinitionCollection : System.Collections.IEnumerable {
		private ArrayList relatedTableCollection = new ArrayList();
		
		public RelatedTableDefinitionCollection() {
		}
		
		/// <summary>
		/// Passes every call straight to the wrapped ArrayList enumerator, so items come back in
		/// insertion order as untyped objects.
		/// </summary>
		public class RelatedTableEnumerator : System.Collections.IEnumerator {
			private System.Collections.IEnumerator enumerator;
			public RelatedTableEnumerator(System.Collections.IEnumerator enumerator) {
				this.enumerator = enumerator;
			}
			
			public object Current {
				get { return this.enumerator.Current; }
			}
			public bool MoveNext() {
				return this.enumerator.MoveNext();
			}
			public void Reset() {
				this.enumerator.Reset();
			}
		}
	  
		public IEnumerator GetEnumerator() {
			return new RelatedTableEnumerator(this.relatedTableCollection.GetEnumerator());
		}
		public int Count {
			get { return this.relatedTableCollection.Count; }
		}
		
		public RelatedTableDefinition this[int index] {
			get { return (RelatedTableDefinition)this.relatedTableCollection[index]; }
		}
		/// <summary>
		/// Searches in insertion order with ordinal string equality and returns the first match. If
		/// two entries share a name, the later one cannot be reached through this indexer. Returns
		/// null when nothing matches.
		/// </summary>
		public RelatedTableDefinition this[string relationshipName] {
			get { 
				foreach (RelatedTableDefinition referencedTable in this.relatedTableCollection) {
					if (referencedTable.RelationshipName == relationshipName) {
						return referencedTable;
					}
				}
				return null;        
			}
		}
		
		/// <summary>
		/// Duplicate names are not rejected. A null or empty name with dataspace "SALES" and table
		/// "ORDERS" gives the name "SALES:ORDERS". The new entry is returned so the caller can set
		/// its optional properties.
		/// </summary>
		public RelatedTableDefinition Add(TableDefinition tableDefinition, string relationshipName, 
							string dataspaceName, string tableName) {
			RelatedTableDefinition rt;
			if (relationshipName == null || relationshipName.Length == 0) {
				string unnamedName = dataspaceName + ":" + tableName;
				rt = new RelatedTableDefinition(tableDefinition, unnamedName, dataspaceName, tableName);
				this.relatedTableCollection.Add(rt);
			}
			else {
				rt = new RelatedTableDefinition(tableDefinition, relationshipName, dataspaceName, tableName);
				this.relatedTableCollection.Add(rt);
			}
			return rt;
		}
	}
}
