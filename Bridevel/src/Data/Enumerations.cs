/*
 * Stores the enumeration members of one instance in a SortedList keyed by the domain name and
 * symbolic name joined with "::", so Add, Remove and the two-part indexer must build the same key
 * to find an entry. Enumeration and the integer indexer follow the sorted order of that combined
 * key. The nested enumerator hands out the Enumeration values instead of the SortedList's
 * key/value pairs.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace Bridevel.Data
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class Enumerations : IEnumerable
	{
		Instance				instance;
		SortedList				enumerationCollection = new SortedList();

		public Enumerations(Instance instance)
		{
			this.instance = instance;
		}
		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public void Remove(string domainName, string symbolicName)
		{
			// For domain "STATUS" and symbol "OPEN" the key is "STATUS::OPEN"; a key that is not
			// present is ignored.
			enumerationCollection.Remove(domainName + "::" + symbolicName);
		}

		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public int Count
		{
			get {return enumerationCollection.Count;}
		}

		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public IEnumerator GetEnumerator()
		{
			return new EnumerationEnumerator(enumerationCollection.GetEnumerator());
		}

		public class EnumerationEnumerator : IEnumerator
		{
			private IEnumerator	enumerator;
			public EnumerationEnumerator(IEnumerator enumerator)
			{
				this.enumerator = enumerator;
			}

			// * * * * * * * * * * * * * * * * * * * * * * * * * * *
			public object Current
			{
				get
				{
					return ((DictionaryEntry)enumerator.Current).Value;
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
		public Enumeration Add(string domainName, string symbolicName, int numericValue, string userValue)
		{
			Enumeration	enumeration = new Enumeration(instance,domainName,symbolicName,numericValue,userValue);

			// A repeated domain and symbol pair produces the same key, so SortedList.Add throws
			// ArgumentException for the second one and the new Enumeration is not stored.
			enumerationCollection.Add(domainName + "::" + symbolicName, enumeration);
			return enumeration;
		}

		//= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =
		public Enumeration this[string domainName, string symbolicName]
		{
			get
			{
				// Returns null when no member has this domain and symbol.
				return (Enumeration)enumerationCollection[domainName + "::" + symbolicName];
			}
		}

		//= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =
		public Enumeration this[int Index]
		{
			get
			{
				// Position in sorted combined-key order, from 0 to Count - 1; other values throw
				// ArgumentOutOfRangeException.
				return (Enumeration)enumerationCollection.GetByIndex(Index);
			}
		}

		//= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =
		public Instance Instance
		{
			get
			{
				return instance;
			}
		}
	}
}
