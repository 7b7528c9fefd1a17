/*
 * Splits an expression string into tokens, one per Next call, keeping its read position and one
 * held character between calls. A token ends at whitespace or at a delimiter character. A
 * delimiter met partway through a token is held in a field and returned on the next call. Quoted
 * text and bracketed names are read whole, and every token except quoted text is uppercased.
 */
using System;
using System.ComponentModel;
using System.Text;

namespace Bridevel.Math
{
    /// <summary>
    /// A utility class for breaking expressions into tokens.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class Lex
    {
        private string currentString;
        /// <summary>
        /// Index of the next unread character; it only moves forward.
        /// </summary>
        private int stringPosition;
        /// <summary>
        /// A delimiter read while finishing the previous token, to be returned first on the next
        /// call. The zero character means none is pending.
        /// </summary>
        private char last;

        public Lex(string currentString)
        {
            this.currentString = currentString;
        }

        /// <summary>
        /// Returns the next syntax token in the current expression.
        /// </summary>
        public string Next()
        {
            // Returns an empty string once the input is used up, which callers treat as the end.
            // Otherwise the token always holds at least one character.
            StringBuilder token = new StringBuilder();

            char currentChar;

            // A held delimiter starts the token without reading any input. Otherwise leading
            // whitespace is skipped.
            if (last != (char)0)
            {
                currentChar = last;
                last = '\0';
            }
            else
            {
                do
                {
                    if (stringPosition == currentString.Length)
                        return token.ToString();
                    currentChar = currentString[stringPosition++];
                } while (Char.IsWhiteSpace(currentChar));
            }

            while (true)
            {
                // Text quoted with ', " or # runs to the matching closing character, spaces
                // included. If the input ends first, the closing character is still appended.
                if (currentChar == '\'' || currentChar == '"' || currentChar == '#')
                {
                    char terminatingChar = currentChar;
                    token.Append(terminatingChar);
                    while (true)
                    {
                        if (stringPosition == currentString.Length)
                            break;
                        currentChar = currentString[stringPosition++];
                        if (currentChar == terminatingChar)
                            break;
                        else
                            token.Append(currentChar);
                    }
                    token.Append(terminatingChar);
                    break;
                }
                else if (currentChar == '[')
                {
                    // A bracketed name runs to the closing bracket, so "[my var]" is one token and
                    // becomes "[MY VAR]" after uppercasing.
                    token.Append(currentChar);
                    while (true)
                    {
                        if (stringPosition == currentString.Length)
                            break;
                        currentChar = currentString[stringPosition++];
                        if (currentChar == ']')
                            break;
                        else
                            token.Append(currentChar);
                    }
                    token.Append(currentChar);
                    break;
                }
                else if (currentChar == '>' || currentChar == '<' || currentChar == '!')
                {
                    // Comparison characters join a following = or > into two-character tokens such
                    // as >=, <> and !=. If a token is already in progress, the character is held
                    // in last and the next character is left unread for the next call.
                    char nextChar = stringPosition < currentString.Length ? currentString[stringPosition] : '\0';
                    if (nextChar == '=' || nextChar == '>')
                    {
                        if (token.Length==0)
                        {
                            token.Append(currentChar);
                            token.Append(nextChar);
                            stringPosition++;
                            break;
                        }
                        last = currentChar;
                        break;
                    }
                    else
                    {
                        if (token.Length==0)
                        {
                            token.Append(currentChar);
                            break;
                        }
                        last = currentChar;
                        break;
                    }
                }
                else if (currentChar == ',' || currentChar == '=' || currentChar == '(' || currentChar == ')' 
                        || currentChar == '{' || currentChar == '}' || currentChar == ';')
                {
                    // These delimiters are one-character tokens. In "A,B" the comma ends token A,
                    // is held, and comes back alone on the next call.
                    if (token.Length == 0)
                    {
                        token.Append(currentChar);
                        break;
                    }
                    last = currentChar;
                    break;
                }
                else if (Char.IsWhiteSpace(currentChar))
                {
                    break;
                }
                else
                {
                    // Every other character, including + - * / and %, extends the current token,
                    // which is why "2*3" and "15%" come back as single tokens.
                    token.Append(currentChar);
                }

                if (stringPosition == currentString.Length)
                {
                    break;
                }
                currentChar = currentString[stringPosition++];
            }

            char first = token[0];
            string value = token.ToString();
            // Quoted text keeps its case. Everything else is uppercased, so keywords and names
            // compare without regard to case.
            if (first != '\'' && first != '"' && first != '#')
            {
                value = token.ToString().ToUpper();
            }
            return value;
        }
    }
}
