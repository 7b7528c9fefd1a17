/*
 * Declares the handler signature for unknown-symbol events.
 */
using System;

namespace Bridevel.Expression
{
	public delegate void UnknownSymbolEventHandler(object sender, UnknownSymbolEventArgs e);
}
