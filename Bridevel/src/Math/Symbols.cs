/*
 * Stores Symbol objects in a SortedList keyed by name, so lookup and enumeration follow sorted key
 * order and keys compare case-sensitively. The string indexer returns null for an absent name,
 * which is how the expression processor detects unknown symbols. Add throws ArgumentException for
 * a name already present.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace Bridevel.Math
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class Symbols: IEnumerable
	{
 		private SortedList symbolCollection = new SortedList();
		public Symbols()
		{}

		public Symbol Add(string symbolName, decimal symbolValue)
		{
			Symbol symbol = new Symbol(symbolName, symbolValue);
			symbolCollection.Add(symbolName, symbol);
			return symbol;
		}

		public void Remove(string symbolName)
		{
			symbolCollection.Remove(symbolName);
		}

		public int Count
		{
			get{ return symbolCollection.Count;}
		}
		
		public IEnumerator GetEnumerator()
		{
			return new SymbolEnumerator(symbolCollection.GetEnumerator());
		}

		public Symbol this[string symbolName]
		{
			get{return (Symbol)this.symbolCollection[symbolName];}
		}

		/// <summary>
		/// The index follows sorted name order, not insertion order.
		/// </summary>
		public Symbol this[int Index]
		{
			get{ return (Symbol)this.symbolCollection.GetByIndex(Index);}
		}
		
		/// <summary>
		/// Unwraps each DictionaryEntry so enumeration yields Symbol objects rather than key-value
		/// pairs.
		/// </summary>
		public class SymbolEnumerator: IEnumerator
		{
			private IEnumerator enumerator;

			public SymbolEnumerator(IEnumerator enumerator)
			{
				this.enumerator = enumerator; 
			}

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
	}
}
