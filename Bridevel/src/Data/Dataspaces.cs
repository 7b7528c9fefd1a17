/*
 * Keeps named Dataspace objects in a SortedList keyed by name, all created against the one
 * Instance passed to the constructor. Because the list is sorted, the integer indexer and
 * enumeration follow name order rather than insertion order. The enumerator hands out the
 * Dataspace values instead of key/value entries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Collections;

namespace Bridevel.Data
{
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class Dataspaces : System.Collections.IEnumerable
    {
        Instance instance;
        SortedList dataspaceCollection = new SortedList();

        public Dataspaces(Instance instance)
		{
            this.instance = instance;
        }

        public Dataspace Add(string dataspaceName,
                             string schemaVersion,
                             string documentation)
        {
            Dataspace dataspace = new Dataspace(this.instance, dataspaceName, schemaVersion, documentation);
            // SortedList.Add throws ArgumentException if the name is already present.
            this.dataspaceCollection.Add(dataspaceName, dataspace);
            return dataspace;
        }

        public void Remove(string dataspaceName)
        {
            // Removing a name that isn't present does nothing.
            this.dataspaceCollection.Remove(dataspaceName);
        }

        public int Count
        {
            get
            {
                return this.dataspaceCollection.Count;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return new DataspaceEnumerator(this.dataspaceCollection.GetEnumerator());
        }

        public Dataspace this[string dataspaceName]
        {
            get
            {
                // Returns null for an unknown name.
                return (Dataspace)this.dataspaceCollection[dataspaceName];
            }
        }
        
        public Dataspace this[int Index]
        {
            get
            {
                // Index is a position in name order; an index out of range throws
                // ArgumentOutOfRangeException.
                return (Dataspace)this.dataspaceCollection.GetByIndex(Index);
            }
        }

		public Instance Instance
		{
			get
			{
				return this.instance;
			}
		}

        public class DataspaceEnumerator : System.Collections.IEnumerator
        {
            IEnumerator enumerator;

            public DataspaceEnumerator(IEnumerator enumerator)
            {
                this.enumerator = enumerator;
            }

            public object Current
            {
                get
                {
                    // Unwraps the DictionaryEntry so callers see only the Dataspace.
                    return ((DictionaryEntry)this.enumerator.Current).Value;
                }
            }

            public bool MoveNext()
            {
                return this.enumerator.MoveNext();
            }

            public void Reset()
            {
                this.enumerator.Reset();
            }
        }
    }
}
