using System;
namespace Bridevel.Expression
{

	/// <summary>EventArgs class for the UnknownSymbol Event of the Expression
	/// class.</summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class UnknownSymbolEventArgs : EventArgs
	{
		private string symbolName;
		private object symbolValue;

		/// <summary>Constructor.</summary>
		public UnknownSymbolEventArgs(string symbolName)
		{
			this.symbolName = symbolName;
			// Starts unresolved; a handler resolves the symbol by assigning SymbolValue.
			symbolValue = null;
		}

		/// <summary>The symbol for this event.</summary>
		public string SymbolName
		{
			get
			{
				return symbolName;
			}
		}

		/// <summary>The value to resolve the symbol to.</summary>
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
