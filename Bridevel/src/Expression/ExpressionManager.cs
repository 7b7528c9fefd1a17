using System;
using System.Collections;
namespace Bridevel.Expression
{
	/// <summary>Collection of symbols used within the Expression Engine for resolving 
	/// symbols in an expression.</summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class Symbols: IEnumerable
	{
		/// <summary>
		/// Keyed by symbol name, so enumeration and integer indexing follow the SortedList's sorted
		/// order of names, not insertion order.
		/// </summary>
		private SortedList symbolCollection = new SortedList();

		/// <summary>Constructor</summary>
		public Symbols()
		{
		}

		/// <summary>Adds a new symbol to the collection of symbols.</summary>
		/// <param name="symbolName">Name of the symbol.</param>
		/// <param name="symbolValue">Value of the symbol.</param>
		public Symbol Add(string symbolName, object symbolValue)
		{
			Symbol symbol = new Symbol(symbolName, symbolValue);
			// SortedList.Add throws ArgumentException on a duplicate name and
			// ArgumentNullException on a null name; the Symbol created above is then discarded.
			symbolCollection.Add(symbolName, symbol);
			return symbol;
		}

		/// <summary>Removes a symbol from the collection of symbols.</summary>
		/// <param name="symbolName">Name of the symbol.</param>
		public void Remove(string symbolName)
		{
			// Removing a name that is not present does nothing.
			symbolCollection.Remove(symbolName);
		}

		/// <summary>Returns the number of symbols in the collection.</summary>
		public int Count
		{
			get
			{
				return symbolCollection.Count;
			}
		}

		/// <summary>Provides an enumerator for navigation through a collection of symbols.</summary>
		public IEnumerator GetEnumerator()
		{
			// Wraps the dictionary enumerator so callers receive Symbol objects rather than
			// DictionaryEntry pairs.
			return new SymbolEnumerator(symbolCollection.GetEnumerator());
		}

    #region SymbolEnumerator class
    /// <summary>An Enumerator for the collection of Symbols.</summary>
    public class SymbolEnumerator : IEnumerator
		{
			private IEnumerator enumerator;

			///<summary>Constructor.</summary>
			public SymbolEnumerator(IEnumerator enumerator)
			{
				this.enumerator = enumerator;
			}

			/// <summary>Gets the current symbol from the collection.</summary>
			public object Current
			{
				get
				{
					// Unwraps the DictionaryEntry so each item yielded is the stored value, not
					// the key/value pair.
					return ((DictionaryEntry)enumerator.Current).Value;
				}
			}

			/// <summary>Moves the enumerator forward by one place in the collection.</summary>
			public bool MoveNext()
			{
				return enumerator.MoveNext();
			}

			/// <summary>Resets the enumerator to its initial position in the collection.</summary>
			public void Reset()
			{
				enumerator.Reset();
			}
    }
    #endregion //SymbolEnumerator

    /// <summary>Gets the symbol object with a given name.</summary>
		/// <param name="symbolName">The name of the symbol object.</param>
		public Symbol this[string symbolName]
		{
			get
			{
				// An unknown name returns null rather than throwing, because the non-generic
				// SortedList indexer returns null for a missing key.
				return (Symbol)symbolCollection[symbolName];
			}
		}

		/// <summary>Gets the symbol object at a given index.</summary>
		/// <param name="Index">The index for the symbol object.</param>
		public Symbol this[int Index]
		{
			get
			{
				// Index is the position in name-sorted order; out of range throws
				// ArgumentOutOfRangeException.
				return (Symbol)symbolCollection.GetByIndex(Index);
			}
		}
	}
}
