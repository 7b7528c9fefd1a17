/*
 * Carries an unresolved name to UnknownSymbol handlers and brings back the value they set, which
 * starts at 0 and is used for that one lookup without being stored.
 */
using System;
using System.ComponentModel;

namespace Bridevel.Math
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class UnknownSymbolEventArgs: EventArgs
	{
		private string symbolName;
		private decimal symbolValue;
		public UnknownSymbolEventArgs(string symbolName)
		{
			this.symbolName  = symbolName;
			symbolValue = 0.0M;
		}

		public string SymbolName
		{
			get{ return symbolName;}
		}

		public decimal SymbolValue
		{
			get{ return symbolValue;}
			set{ symbolValue = value;}
		}
	}
}
