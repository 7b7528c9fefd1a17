/*
 * Keeps the domains of one instance in a SortedList keyed by domain name, so enumeration and the
 * integer indexer both follow sorted key order rather than insertion order. Add builds each Domain
 * with the collection's own instance, so every member shares that owner. The nested enumerator
 * unwraps the DictionaryEntry pairs the SortedList yields and hands out only the Domain values.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace Bridevel.Data
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class Domains : IEnumerable
	{
		Instance		instance;

		SortedList		domainCollection = new SortedList();

		public Domains(Instance instance)
		{
			this.instance = instance;
		}

		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public void Remove(string domainName)
		{
			// Removing a name that is not present does nothing.
			domainCollection.Remove(domainName);
		}

		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public int Count
		{
			get {return domainCollection.Count;}
		}

		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public IEnumerator GetEnumerator()
		{
			return new DomainEnumerator(domainCollection.GetEnumerator());
		}

		public class DomainEnumerator : IEnumerator
		{
			private IEnumerator	enumerator;
			public DomainEnumerator(IEnumerator enumerator)
			{
				this.enumerator = enumerator;
			}

			// * * * * * * * * * * * * * * * * * * * * * * * * * * *
			public object Current
			{
				get {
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
		public Domain Add(string domainName, DataType dataType, int maxLength, int numericPrecision, int numericScale, string defaultValue, string rangeLow, string rangeHigh, string rangeList, Boolean isEnum, string documentation)
		{
			Domain	domain = new Domain(instance,domainName,dataType,maxLength,numericPrecision,numericScale,defaultValue,rangeLow,rangeHigh,rangeList,isEnum,documentation);

			// SortedList.Add throws ArgumentException when the name is already present and
			// ArgumentNullException for a null name; in both cases the Domain built above is not
			// stored.
			domainCollection.Add(domainName,domain);
			return domain;
		}

		//= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =/= = =
		public Domain this[string domainName]
		{
			// Returns null when no domain has this name.
			get {return (Domain)domainCollection[domainName];}
		}

		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public Domain this[int Index]
		{
			// Position in sorted key order, from 0 to Count - 1; other values throw
			// ArgumentOutOfRangeException.
			get {return (Domain)domainCollection.GetByIndex(Index);}
		}

		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public Instance Instance
		{
			get {return instance;}
		}

	}
}
