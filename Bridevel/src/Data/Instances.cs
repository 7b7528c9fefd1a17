/*
 * Keeps named Instance objects in a SortedList keyed by instance name, creating each one from its
 * name in Add. Add and Remove lock on this collection object, so calls to them do not modify the
 * SortedList at the same time as each other. Enumeration and the integer indexer follow sorted
 * name order.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace Bridevel.Data
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class Instances : IEnumerable
	{
		SortedList		instanceCollection = new SortedList();

		public Instances()
		{
		}

		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public Instance Add(string instanceName)
		{
			lock (this)
			{
				Instance instance = new Instance(instanceName);

				// A duplicate name throws ArgumentException here; the lock is released and the
				// newly built Instance is not stored.
				instanceCollection.Add(instanceName,instance);
				return instance;
			}
		}

		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public void Remove(string instanceName)
		{
			lock (this)
			{
				instanceCollection.Remove(instanceName);
			}
		}
		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public int Count
		{
			get {return instanceCollection.Count;}
		}

		public Instance this[string instanceName]
		{
			// Returns null for an unknown instance name.
			get {return (Instance)instanceCollection[instanceName];}
		}

		public Instance this[int Index]
		{
			// Returns the instance at a sorted position, from 0 to Count - 1.
			get {return (Instance)instanceCollection.GetByIndex(Index);}
		}

		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public IEnumerator GetEnumerator()
		{
			return new InstanceEnumerator(instanceCollection.GetEnumerator());
		}
		public class InstanceEnumerator : IEnumerator
		{
			private IEnumerator	enumerator;
			public InstanceEnumerator(IEnumerator enumerator)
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
	}
}
