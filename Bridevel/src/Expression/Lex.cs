/*
 * Breaks an expression into tokens one call at a time, keeping a read position across calls, and
 * returns an empty string once only blanks remain. Quoted runs and bracketed names are read whole,
 * and one- or two-character comparison and logic operators are recognised by looking one character
 * ahead. Separators end whatever token is being built. An operator or separator character met
 * mid-token is held back to start the next token, and every result except a quoted literal is
 * upper-cased before it is returned.
 */
using System;
using System.Text;
using System.ComponentModel;

namespace Bridevel.Expression
{
	/// <summary>
	/// Splits an expression string into tokens.  Each call to Next returns the 
	/// next token, or an empty string at the end of the expression.  Tokens other 
	/// than quoted literals are returned in upper case.
	/// </summary>
	
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class Lex
	{
		private string currentString;
		/// <summary>
		/// Index of the next unread character.
		/// </summary>
		private int stringPosition;
		/// <summary>
		/// Character held back from the previous call; '\0' means none is waiting.
		/// </summary>
		private char last;
		public Lex(string currentString)
		{
			this.currentString = currentString;
		}

		public string Next()
		{
			StringBuilder sb = new StringBuilder();
			char currentChar;
			// A held character was already read from the input, so reading resumes from it without
			// skipping blanks.
			if (last != '\0')
			{
				currentChar = last;
				last = '\0';
			}
			else
			{
				// Skip blanks
				do
				{
					if (this.stringPosition == this.currentString.Length)
					{
						return sb.ToString();
					}
					currentChar = this.currentString[stringPosition++];
				}
				while(char.IsWhiteSpace(currentChar));
			}

			while(true)
			{
				// Each of these three delimiters starts a literal that runs to the same delimiter
				// or to the end of input. The closing delimiter is appended either way, and the
				// text inside keeps its case.
				if (currentChar == '\'' || currentChar == '"' || currentChar == '#')
				{
					char delimiter = currentChar;

					sb.Append(delimiter); // Start string literal quote
					while(true)
					{
						if(this.stringPosition == this.currentString.Length)
						{
							break;
						}
						currentChar = this.currentString[stringPosition++];
						if(currentChar == delimiter)
						{
							break; // End string
						}
						sb.Append(currentChar);
					}
					sb.Append(delimiter);  // End string literal quote
					break;
				}
				else if(currentChar == '[')
				{
					// A bracketed name keeps every character, blanks included, up to the closing
					// bracket.
					sb.Append(currentChar); // ColumnIdentifier
					while(true)
					{
						if(this.stringPosition == this.currentString.Length)
						{
							break;
						}
						currentChar = this.currentString[stringPosition++];
						 if(currentChar == ']')
						 {
							 break;
						 }
						sb.Append(currentChar);
					}
					sb.Append(currentChar);  // End column identifier
					break;
				}
				else if(currentChar == '>' || currentChar == '!')
				{
					// Reads ahead one character; at the end of the input there is none.
					char nextChar = stringPosition < this.currentString.Length ? this.currentString[stringPosition] : '\0';
					// For "A>=B", the '>' after A is held back and A is returned. The next call
					// starts at '>' with '=' still unread, so the two join as ">=".
					if (nextChar == '=')
					{
						if(sb.Length == 0)
						{
							// Greater than or equal, or not equal
							sb.Append(currentChar);
							sb.Append(nextChar);
							stringPosition += 1;
							break;
						}
						else
						{
							last = currentChar;
							break;
						}
					}
					else
					{
						if(sb.Length == 0)
						{
							sb.Append(currentChar);
							break;
						}
						else
						{
							last = currentChar;
							break;
						}
					}
				}
				else if(currentChar == '<')
				{
					char nextChar = stringPosition < this.currentString.Length ? this.currentString[stringPosition] : '\0';
					// '<' pairs with '=' or '>', giving "<=" or "<>".
					if(nextChar == '=' || nextChar == '>')
					{
						if(sb.Length == 0)
						{
							// Less than or equal, or not equal
							sb.Append(currentChar);
							sb.Append(nextChar);
							stringPosition += 1;
							break;
						}
						else
						{
							last = currentChar;
							break;
						}
					}
					else
					{
						if(sb.Length == 0)
						{
							sb.Append(currentChar);
							break;
						}
						else
						{
							last = currentChar;
							break;
						}
					}
				}
				else if(currentChar == '=')
				{
					char nextChar = stringPosition < this.currentString.Length ? this.currentString[stringPosition] : '\0';
					if(nextChar == '=')
					{
						if(sb.Length == 0)
						{
							// Equality
							sb.Append(currentChar);
							sb.Append(nextChar);
							stringPosition += 1;
							break;
						}
						else
						{
							last = currentChar;
							break;
						}
					}
					else
					{
						if(sb.Length == 0)
						{
							sb.Append(currentChar);
							break;
						}
						else
						{
							last = currentChar;
							break;
						}
					}
				}
				else if(currentChar == '|' || currentChar == '&')
				{
					char nextChar = stringPosition < this.currentString.Length ? this.currentString[stringPosition] : '\0';
					// Only a doubled | or & forms the two-character operator; a single one is
					// returned alone.
					if(nextChar == currentChar)
					{
						if(sb.Length == 0)
						{
							// Boolean Operators
							sb.Append(currentChar);
							sb.Append(nextChar);
							stringPosition += 1;
							break;
						}
						else
						{
							last = currentChar;
							break;
						}
					}
					else
					{
						if(sb.Length == 0)
						{
							sb.Append(currentChar);
							break;
						}
						else
						{
							last = currentChar;
							break;
						}
					}
				}
				else if(currentChar == ','
				||currentChar == '('
				||currentChar == ')'
				||currentChar == '{'
				||currentChar == '}'
				||currentChar == ';')
				{
					if( sb.Length == 0)
					{					
						sb.Append(currentChar);
						break;
					}
					else
					{
						last = currentChar;
						break;
					}
				}
				else if(char.IsWhiteSpace(currentChar))
				{
					break;
				}
				// Every other character, including + - * /, extends the current token, so "2*3" is
				// one token. Such operators are split off only by blanks, separators or the
				// operator characters handled above.
				sb.Append(currentChar);
				if(this.stringPosition == this.currentString.Length)
				{
					break;
				}
				currentChar = this.currentString[stringPosition++];
			}
			// sb holds at least one character here, because the first character of a token is
			// never a blank.
			char firstChar = sb[0];
			string result = sb.ToString();
			if(firstChar != '\'' && firstChar != '"' && firstChar != '#')
			{
				result = sb.ToString().ToUpper();
			}			
			return result;
		}

	}
}
