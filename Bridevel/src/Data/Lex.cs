/*
 * Splits a string into tokens one call at a time. Next reads from the current position and
 * upper-cases unquoted tokens, while text delimited by a double quote, a single quote or #
 * (optionally after N) keeps its case. A separator that ends a non-empty token is held back, so
 * the following call returns it as its own token. PeekNext runs Next and then restores the
 * position and held-back character, so it does not consume input.
 */
using System;
using System.ComponentModel;
using System.Text;

namespace Bridevel.Data
{
	/// <summary>
	/// Basic token reader, strings are always quoted.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class Lex
	{
		#region Fields
		private string currentString;
		private int stringPosition;
		/// <summary>
		/// Separator held back from the previous call; zero means none, and Next then starts from
		/// it instead of reading.
		/// </summary>
		private char last;
		private bool dotIsSeparator;
		private bool semiColonIsSeparator;
		private bool stripQuotesFromToken;
		#endregion Fields

		#region LifeCycle
		public Lex(string currentString)
		{
			this.currentString = currentString;
		}
		#endregion LifeCycle

		#region Properties
		public bool DotIsSeparator
		{
			get { return this.dotIsSeparator; }
			set { this.dotIsSeparator = value; }
		}

		public bool SemiColonIsSeparator
		{
			get { return this.semiColonIsSeparator; }
			set { this.semiColonIsSeparator = value; }
		}

		public bool StripQuotesFromToken
		{
			get { return this.stripQuotesFromToken; }
			set { this.stripQuotesFromToken = value; }
		}
		#endregion Properties

		#region Methods
		public string Next()
		{
			StringBuilder sb = new StringBuilder();
			char c;

			// Skip whitespace
			if(last != 0)
			{
				c = last;
				last = (char) 0;
			}
			else
			{
				// Once only whitespace remains, Next returns an empty string.
				do 
				{
					if(stringPosition == currentString.Length)
						return sb.ToString();
					
					c = this.currentString[stringPosition++];
				} while(Char.IsWhiteSpace(c));
			}

			while(true)
			{
				if((c == 0x22) || (c == 0x27) || (c == 0x23))
				{
					// A doubled quote inside the text keeps both characters, so 'it''s' stays one
					// token; the closing quote ends the token even if letters follow.
					char quote = c; // if they start with a quote
					sb.Append(quote);
						while(true)
						{
							if(stringPosition == currentString.Length)
								break;
            
							c = this.NextChar();
							char peek = this.PeekNextChar();
							if(c == quote)
							{
								// Look ahead and see if we are in a quoted string
								if(peek == quote)
								{
									c = this.NextChar();
									sb.Append(c);
								}
								else
									break;
							}
							sb.Append(c);
						}
						sb.Append(quote);
						
						break;
				}

				// An operator pairs with a following = or >, e.g. < then > gives "<>". If text is
				// already buffered, the operator is held back unconsumed, and the next call
				// examines it again.
				if(c == '>' || c == '<' || c == '!')
				{
					char next = this.PeekNextChar();
					if(next == '=' || next == '>')
					{
						if(sb.Length == 0)
						{
							sb.Append(c);
							sb.Append(next);
							stringPosition++;
							break;
						}
						else
						{
							last = c;
							break;
						}
					}
					else if(sb.Length == 0)
					{
						sb.Append(c);
						break;
					}
					else
					{
						last = c;
						break;
					}
				}

				if((c == ',') || c == '=' || c == '(' || c == ')' || c == '{' || c == '}')
				{
					// COUNT(*) becomes one token only when * and ) directly follow the
					// parenthesis; COUNT( * ) splits as usual.
					if(sb.ToString().ToUpper()=="COUNT" && c == '(')
					{
						int position = this.stringPosition;

						if (position < this.currentString.Length)
						{
							if (this.currentString[position++] == '*' &&
								position < this.currentString.Length)
							{
								if (this.currentString[position++] == ')')
								{
									sb.Append("(*)");
									this.stringPosition = position;
									break;
								}
							}
						}
					}
					if(sb.Length == 0)
					{
						sb.Append(c);
						break;
					}
					else
					{
						last = c;
						break;
					}
				}

				// A colon takes the next character into the current token, and reading continues.
				if(c == ':')
				{
					char dc = this.PeekNextChar();
					sb.Append(c);
					sb.Append(dc);
					stringPosition++;
				}
				else if(c == '.' && this.dotIsSeparator)
				{
					if(sb.Length == 0)
					{
						sb.Append(c);
						break;
					}
					else
					{
						last = c;
						break;
					}
				}
				else if(c == ';' && this.semiColonIsSeparator)
				{
					if(sb.Length == 0)
					{
						sb.Append(c);
						break;
					}
					else
					{
						last = c;
						break;
					}
				}
				else if(Char.IsWhiteSpace(c))
				{
					break;
				}
				else
				{
					sb.Append(c);
				}
        
				if(stringPosition == currentString.Length) 
					break;
				c = this.NextChar();
			} 
    
			char first = sb[0];
			string firstTwo = string.Empty;
			if(sb.Length > 1)
				firstTwo = sb.ToString(0, 2);
			string token = sb.ToString();
			// A leading N before a quote also marks quoted text, so N'abc' keeps its case.
			if(first != 0x27 && first != 0x22 && first != 0x23 &&
			   firstTwo != "N'" && firstTwo != "N\"")
			{
				token = sb.ToString().ToUpper();
			}

			if(this.stripQuotesFromToken && (first == 0x27 || first == 0x22 || first == '#' ||
			   firstTwo == "N'" || firstTwo == "N\""))
			{
				// With stripping on, N'abc' loses the N and both quotes, giving abc.
				if(firstTwo == "N'" || firstTwo == "N\"")
					token = token.Substring(2, token.Length - 3);
				else
					token = token.Substring(1, token.Length - 2);
			}

			return token;
		}

		public string PeekNext()
		{
			// Position and held-back character are both saved, so repeated peeks return the same
			// token.
			int	oldPosition = this.stringPosition;
			char	oldChar = this.last;
			string	token = this.Next();
			this.stringPosition = oldPosition;
			this.last = oldChar;
			return token;
		}

		private char NextChar()
		{
			// Returns '\0' instead of reading past the end.
			if(stringPosition == currentString.Length)
				return '\0';
			
			return currentString[stringPosition++];
		}

		private char PeekNextChar()
		{
			if(stringPosition == currentString.Length)
				return '\0';
            
			return currentString[stringPosition];
		}
		#endregion Methods
	}
}
