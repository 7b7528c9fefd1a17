/*
 * Turns an exception into text: one method joins the messages of the exception and each inner
 * exception, outermost first, while the other returns ToString(); both reject null.
 */
using System;
using System.Text;

namespace ZenleMex.Helpers
{
	public static class ExceptionExtensions
	{
		public static string GetFullExceptionMessage( this Exception ex )
		{
			if ( ex == null ) throw new ArgumentNullException( nameof( ex ) );

			var sb = new StringBuilder();
			sb.Append( ex.Message );
			// Each inner message goes on its own new line.
			for ( var exp = ex.InnerException; exp != null; exp = exp.InnerException )
			{
				sb.AppendLine();
				sb.Append( exp.Message );
			}

			return sb.ToString();
		}

		public static string GetFullDescription( this Exception ex )
		{
			if ( ex == null ) throw new ArgumentNullException( nameof( ex ) );

			return ex.ToString();
		}
	}
}
