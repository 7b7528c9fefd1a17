/*
 * Same handler shape as Bridevel.Expression's, but a separate type.
 */
using System;

namespace Bridevel.Math
{
	public delegate void UnknownSymbolEventHandler(object sender, UnknownSymbolEventArgs e);
}
