/*
 * Holds an instance's roles in a SortedList keyed by role name, so enumeration and integer
 * indexing follow name order. Add creates each Role with this collection's Instance and its
 * password settings, while the string indexer and Remove use the bare name as the key.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace Bridevel.Data
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class Roles : IEnumerable
	{
		private Instance instance;
		private SortedList roleCollection = new SortedList();

		public Roles(Instance instance)
		{
			this.instance = instance;
		}

		/// <summary>
		/// Removing an unknown name does nothing.
		/// </summary>
		public void Remove(string roleName)
		{
			// Remove the Role from the role list
			roleCollection.Remove(roleName);
		}

		public int Count
		{
			get
			{
				return roleCollection.Count;
			}
		}

		public IEnumerator GetEnumerator()
		{
			return(new RoleEnumerator(roleCollection.GetEnumerator()));
		}

		#region IEnumerator nested class
		public class RoleEnumerator : IEnumerator
		{
			private IEnumerator enumerator;

			public RoleEnumerator(IEnumerator enumerator)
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
		/// Adding a name already present throws ArgumentException from SortedList.Add, so the first
		/// role stays in place.
		/// </summary>
		public Role Add(string roleName, int passwordAlphasLength, int passwordNumbersLength, bool passwordSimilarityNotAllowed, int passwordChangeInterval, int passwordReuseInterval, int passwordFailuresAllowed)
		{
			// Create the new Role object
			Role role = new Role(instance, roleName, passwordAlphasLength, passwordNumbersLength, passwordSimilarityNotAllowed, passwordChangeInterval, passwordReuseInterval, passwordFailuresAllowed);
			
			// Add the Role to the Roles list
			roleCollection.Add(roleName, role);

			return role;
		}

		public Role this[string roleName]
		{
			get
			{
				// Returns null for an unknown role name.
				return((Role)roleCollection[roleName]);
			}
		}

		public Role this[int Index]
		{
			get
			{
				// The index counts positions in name order and throws ArgumentOutOfRangeException
				// when out of range.
				return((Role)roleCollection.GetByIndex(Index));
			}
		}

		public Instance Instance
		{
			get {return(instance);}
		}
	}
}
