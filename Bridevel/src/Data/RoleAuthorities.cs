/*
 * Holds a role's authority entries in a SortedList keyed by "dataspace/table/column", so iteration
 * and integer indexing follow key order. Add creates each RoleAuthority bound to this collection's
 * role, while Remove and the string indexer rebuild the same key to find it. The nested enumerator
 * returns RoleAuthority values rather than DictionaryEntry pairs.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace Bridevel.Data
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class RoleAuthorities : IEnumerable
	{
		private Role role;
		private SortedList roleAuthorityCollection = new SortedList();

		public RoleAuthorities(Role role)
		{
			this.role = role;
		}

		/// <summary>
		/// SortedList.Remove does nothing when the key is absent.
		/// </summary>
		public void Remove(string dataspaceName, string tableName, string columnName)
		{
			// Remove the Role Auth from the list
			roleAuthorityCollection.Remove(dataspaceName + "/" + tableName + "/" + columnName);
		}

		public int Count
		{
			get
			{
				return roleAuthorityCollection.Count;
			}
		}

		public IEnumerator GetEnumerator()
		{
			return(new RoleAuthorityCollection(roleAuthorityCollection.GetEnumerator()));
		}

		#region IEnumerator nested class
		public class RoleAuthorityCollection : IEnumerator
		{
			private IEnumerator enumerator;

			public RoleAuthorityCollection(IEnumerator enumerator)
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
		/// A second entry for the same dataspace, table and column makes SortedList.Add throw
		/// ArgumentException; during Role's load that failure also clears the cached collection.
		/// </summary>
		public RoleAuthority Add(string dataspaceName, string tableName, string columnName, Authority flags)
		{
			// Create the new RoleAuthority object
			RoleAuthority roleAuthority = new RoleAuthority(role, dataspaceName, tableName, columnName, flags);
			
			// Add the Role Auth to the RoleAuthorities list
			roleAuthorityCollection.Add(dataspaceName + "/" + tableName + "/" + columnName, roleAuthority);

			return roleAuthority;
		}

		public RoleAuthority this[string dataspaceName, string tableName, string columnName]
		{
			get
			{
				// Missing keys yield null.
				return((RoleAuthority)roleAuthorityCollection[dataspaceName + "/" + tableName + "/" + columnName]);
			}
		}

		public RoleAuthority this[int Index]
		{
			get
			{
				// The index is a position in key order; out-of-range values throw
				// ArgumentOutOfRangeException.
				return((RoleAuthority)roleAuthorityCollection.GetByIndex(Index));
			}
		}

		public Role Role
		{
			get {return(role);}
		}
	}
}
