using System.Collections;
using System.ComponentModel;

namespace Bridevel.DataLogic
{
	/// <summary>
	/// Stores Collection of Table Data Definitions to be updated in one Transaction
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class TableDefinitionCollection : IEnumerable
	{
		/// <summary>
		/// Holds TableDefinition objects in insertion order. Add is the only way in, and nothing is
		/// ever removed.
		/// </summary>
		private ArrayList tableCollection = new ArrayList();

		/// <summary>
		/// Initializes a new instance of the <see cref="TableDefinitionCollection"/> class.
		/// </summary>
		public TableDefinitionCollection()
		{
		}

		/// <summary>
		/// Gets the count.
		/// </summary>
		/// <value>The count.</value>
		public int Count
		{
			get
			{
				return tableCollection.Count;
			}
		}

		/// <summary>
		/// Gets the enumerator.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			// Enumerates in insertion order. Adding during enumeration makes MoveNext throw
			// InvalidOperationException.
			return new TableEnumerator(tableCollection.GetEnumerator());
		}

		/// <summary>
		/// Gets the <see cref="Bridevel.DataLogic.TableDefinition"/> with the specified table name.
		/// </summary>
		public TableDefinition this[string tableName]
		{
			get
			{
				foreach (TableDefinition tableDefinition in tableCollection)
				{
					// Ordinal, case-sensitive comparison. With duplicate names the first one added
					// wins.
					if (tableDefinition.TableName == tableName)
					{
						return tableDefinition;
					}
				}
				// A missing name yields null rather than an exception. The int indexer instead
				// throws ArgumentOutOfRangeException.
				return null;
			}
		}

		/// <summary>
		/// Gets the <see cref="Bridevel.DataLogic.TableDefinition"/> with the specified index.
		/// </summary>
		public TableDefinition this[int index]
		{
			get
			{
				return (TableDefinition)tableCollection[index];
			}
		}

		/// <summary>
		/// Adds the specified data object.
		/// </summary>
		/// <param name="dataObject">The data object.</param>
		/// <param name="tableName">Name of the table.</param>
		/// <param name="primaryKeyNames">The primary key names.</param>
		public TableDefinition Add(DataObject dataObject, string tableName, string[] primaryKeyNames)
		{
			TableDefinition tableDefinition = new TableDefinition(dataObject, tableName, primaryKeyNames);
			// Duplicate table names are not rejected. A later one is reachable only by index or
			// enumeration.
			tableCollection.Add(tableDefinition);
			return tableDefinition;
		}

		/// <exclude />
		public class TableEnumerator : IEnumerator
		{
			/// <exclude />
			private IEnumerator enumerator;
			/// <summary>
			/// Initializes a new instance of the <see cref="TableEnumerator"/> class.
			/// </summary>
			/// <param name="enumerator">The enumerator.</param>
			public TableEnumerator(IEnumerator enumerator)
			{
				this.enumerator = enumerator;
			}
			/// <summary>
			/// Gets the current.
			/// </summary>
			/// <value>The current.</value>
			public object Current
			{
				get
				{
					return enumerator.Current;
				}
			}
			/// <summary>
			/// Moves the next.
			/// </summary>
			public bool MoveNext()
			{
				return enumerator.MoveNext();
			}
			/// <summary>
			/// Resets this instance.
			/// </summary>
			public void Reset()
			{
				enumerator.Reset();
			}
		}
	}
}
