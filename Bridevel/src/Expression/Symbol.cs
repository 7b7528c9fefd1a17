namespace Bridevel.Expression
{
	/// <summary>Represents a symbol within an expression.</summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class Symbol
	{
		private string symbolName;
		/// <summary>
		/// Held as object so any value type or reference can be bound; the setter allows rebinding
		/// without re-adding to Symbols.
		/// </summary>
		private object symbolValue;

		/// <summary> Constructor.</summary>
		/// <param name="symbolName">Name of the symbol.</param>
		/// <param name="symbolValue">Value of the symbol.</param>
		public Symbol(string symbolName, object symbolValue)
		{
			this.symbolName = symbolName;
			this.symbolValue = symbolValue;
		}

		/// <summary>Returns the name of this symbol.</summary>
		public string SymbolName
		{
			get
			{
				return symbolName;
			}
		}

		/// <summary>Returns/Sets the value of this symbol.</summary>
		public object SymbolValue
		{
			get
			{
				return symbolValue;
			}
			set
			{
				symbolValue = value;
			}
		}
	}
}
