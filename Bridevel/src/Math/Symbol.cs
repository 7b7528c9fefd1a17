/*
 * Pairs a fixed name with a decimal value that can change; an assignment in an expression updates
 * the value of the existing Symbol in place.
 */
using System;
using System.ComponentModel;

namespace Bridevel.Math
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class Symbol
	{
		private string symbolName;
		private decimal symbolValue;

		public Symbol(string symbolName, decimal symbolValue)
		{
			this.symbolName = symbolName;
			this.symbolValue = symbolValue;
		}

		public string SymbolName
		{
			get{ return symbolName;}
		}

		public decimal SymbolValue
		{
			get{return symbolValue;}
			set{symbolValue = value;}
		}

	}
}
