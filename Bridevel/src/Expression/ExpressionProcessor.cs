/*
 * Evaluates a text expression in two passes. Execute pulls tokens from Lex, classifies each with
 * GetTokenType and reorders them into postfix using an operator stack ranked by PrecedenceOf.
 * PostFix then runs that postfix list on a value stack. Variables stay as raw names until an
 * operator needs them; GetValue then resolves them from the shared Symbols collection or, failing
 * that, through the UnknownSymbol event. Assignments write back into the same collection, so
 * values persist across statements in one expression and across later Execute calls on the same
 * instance.
 */
using System;
using System.Collections;
using System.ComponentModel;
using Bridevel.Data;
using Bridevel.Math;

namespace Bridevel.Expression
{
	/// <summary>
	/// An expression processor that uses Reverse Polish Notation (RPN) and a 
	/// stack based algorithm to evaluate a mathematical expression.  There are 
	/// two built in symbols:
	/// 
	/// PI = 3.14159265358979
	/// E  = 2.71828182845904
	/// 
	/// This class parses the given expression, and determines the order of evaluation of 
	/// operators using the precedence rules provided by typical analytical grammar in all
	/// programming languages.  The operators are associated with their precedence in the
	/// method PrecedenceOf.
	/// Note that parentheses are also used to set the precedence unambiguously, 
	/// otherwise standard operator precedence applies.
	/// After parsing, the expression is postfixed in order of evaluation and then
	/// evaluated on a stack.  A semicolon ends a statement, which is evaluated at once.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class ExpressionProcessor
	{
		
		
		// The string to be evaluated
		private string expressionString;

		// If true, suppresses Math errors - good when database columns have odd values

		private bool ignoreErrors;

		// Gives access to the symbol collection - built-in symbols are PI and E

		private Symbols symbolCollection = new Symbols();

		/// <summary>
		/// The enumeration of tokens for the expressions. 
		/// </summary>
		private enum TokenType
		{
			/// <summary>
			/// Produced by GetTokenType for a token it cannot place; the default branch in Execute
			/// turns it into a MathSyntaxError exception.
			/// </summary>
			Unknown,
			// Binary Operators
			Assignment,
			Add,
			Subtract,
			Multiply,
			Divide,
			PowerOperator,
			// Functions
			Sin,
			Cos,
			Tan,
			Abs,
			Ceil,
			Floor,
			Round,
			Trunc,
			Power,
			Sqrt,
			Exp,
			Log,
			Log10,
			// Boolean operators
			Equality,
			LessThan,
			GreaterThan,
			LessThanOrEqual,
			GreaterThanOrEqual,
			NotEqual,
			And,
			Or,
			Not,
			// Separators
			SemiColon,
			Comma,
			LeftParen,
			RightParen,
			Variable,
			Number,
			StringLiteral,
			// Boolean literals
			True,
			False
		}

		/// <summary>
		/// Constructor that takes a string containing a valid expression
		/// </summary>
		/// <param name="expressionString"> String that contains and evaluatable expression</param>

		public ExpressionProcessor(string expressionString):this()
		{
			this.expressionString = expressionString;
		}

		/// <summary>
		/// Registers PI and E in the new symbol collection, and the string constructor chains here
		/// so both constructors start with them. Symbols.Add rejects a name already present, so
		/// callers can change these two values but cannot add the names again.
		/// </summary>
		public ExpressionProcessor()
		{
			symbolCollection.Add("PI", 3.14159265358979M);
			symbolCollection.Add("E", 2.71828182845904M);

		}
		/// <summary>
		/// Raised whenever the expression refers to a symbol that is not in the symbol 
		/// collection.  The handler must set the symbol value to the appropriate numeric 
		/// value for the expression to evaluate properly; otherwise 0.0 is used.
		/// </summary>

		
		public event UnknownSymbolEventHandler UnknownSymbol;

		/// <summary>
		/// Execute lexes this string anew on each call, so it can be replaced between calls while
		/// the symbols, including assigned values, are kept.
		/// </summary>
		public string ExpressionString
		{
			get{return expressionString;}
			set{expressionString = value;}
		}

		/// <summary>
		/// When true, an ArithmeticException raised while applying one operator, such as division
		/// by zero, is absorbed and 0 is pushed as that operator's result, so "1 / 0 + 5" gives 5;
		/// when false the exception propagates out of Execute.
		/// </summary>
		public bool IgnoreMathErrors
		{
			get{ return ignoreErrors;}
			set{ignoreErrors = value;}
		}

		/// <summary>
		/// Every Execute call reads and writes this same instance, so callers can seed variables
		/// here before evaluating.
		/// </summary>
		public Symbols Symbols
		{
			get{return symbolCollection;}
		}
		/// <summary>
		/// Performs the actual expression evaluation.
		/// </summary>
		public object Execute()
		{
			Lex lex = new Lex(expressionString);
			string nextToken = lex.Next();
			// Operands go straight to newPostArray, while operators, function names and left
			// parentheses wait on s; only TokenType values are ever pushed onto s.
			Stack s = new Stack();
			ArrayList newPostArray = new ArrayList();
			// Stays null when there are no tokens; otherwise it holds the value of the most
			// recently evaluated statement.
			object result = null;
			object stackItem;
			// Lex returns an empty string at the end of input, which ends this loop.
			while(nextToken.Length > 0)
			{
				TokenType tokenType = GetTokenType(nextToken);
				switch (tokenType)
				{
				// A statement ends here: every pending operator is flushed in stack order, the
				// statement is evaluated, and the postfix list is cleared for the next statement.
				// With "A = 2; A * 3" the first statement stores A as 2 and the second returns 6.
				case TokenType.SemiColon:
					while(s.Count > 0)
					{
						newPostArray.Add(s.Pop());
					}
					result = PostFix(newPostArray);
					newPostArray.Clear();
					break;
				// Inside a function call a comma closes the previous argument. Operators back to
				// the call's left parenthesis are flushed, and that parenthesis is popped and
				// pushed again so the next argument and the closing parenthesis still find it. For
				// "ROUND(3.456, 2)" the postfix becomes 3.456 2 ROUND.
				case TokenType.Comma:
					while(s.Count > 0)
					{
						stackItem = s.Pop();
						if(stackItem is TokenType && (TokenType)stackItem == TokenType.LeftParen)
						{
							break;
						}
						newPostArray.Add(stackItem);
					}
					s.Push(TokenType.LeftParen);
					break;
				case TokenType.LeftParen:
					s.Push(tokenType);
					break;
				// Flushes operators back to the matching left parenthesis and discards it. A
				// function name below it stays on the stack until a later operator of equal or
				// lower precedence, a semicolon or the end of input pops it.
				case TokenType.RightParen:
					while(s.Count > 0)
					{
						stackItem = s.Pop();
						if(stackItem is TokenType && (TokenType)stackItem == TokenType.LeftParen)
						{
							break;
						}
						newPostArray.Add(stackItem);
					}
					break;
				// When the token starts with [ or ends with ], its first and last characters are
				// dropped, so "[PRICE]" becomes PRICE. The name is kept as a string and resolved
				// only when PostFix applies an operator to it.
				case TokenType.Variable:
					if(nextToken.StartsWith("[") || nextToken.EndsWith("]"))
					{
						nextToken = nextToken.Substring(1, nextToken.Length - 2);
					}
					newPostArray.Add(nextToken);
					break;
				// A trailing percent sign scales the value by one hundredth, so "15%" gives 0.15.
				// Convert.ToDecimal parses with the current culture and throws FormatException on
				// text it cannot read.
				case TokenType.Number:
					if(nextToken.EndsWith("%"))
					{
						newPostArray.Add(Convert.ToDecimal(nextToken.Substring(0, nextToken.Length - 1)) / 100M);
					}
					else
					{
						newPostArray.Add(Convert.ToDecimal(nextToken));
					}
					break;
				// The quotes stay on the string so GetValue can tell a literal from a variable
				// name.
				case TokenType.StringLiteral:
					newPostArray.Add(nextToken);
					break;
				case TokenType.True:
					newPostArray.Add(true);
					break;
				case TokenType.False:
					newPostArray.Add(false);
					break;
				// All binary operators
				case TokenType.Assignment:
				case TokenType.Add:
				case TokenType.Subtract:
				case TokenType.Multiply:
				case TokenType.Divide:
				case TokenType.PowerOperator:
				// All Functions
				case TokenType.Sin:
				case TokenType.Cos:
				case TokenType.Tan:
				case TokenType.Abs:
				case TokenType.Ceil:
				case TokenType.Floor:
				case TokenType.Round:
				case TokenType.Trunc:
				case TokenType.Power:
				case TokenType.Sqrt:
				case TokenType.Exp:
				case TokenType.Log:
				case TokenType.Log10:
				// All boolean operators
				case TokenType.Equality:
				case TokenType.LessThan:
				case TokenType.GreaterThan:
				case TokenType.LessThanOrEqual:
				case TokenType.GreaterThanOrEqual:
				case TokenType.NotEqual:
				case TokenType.And:
				case TokenType.Or:
				case TokenType.Not:
					// Operators of equal or higher precedence are popped before pushing, so equal
					// precedence groups left to right: "8-3-2" becomes 8 3 - 2 - and gives 3.
					// Assignment is the exception and groups right to left, so "a = b = 2" works.
					while(true)
					{
						// An empty stack or a left parenthesis stops the popping, so an operator
						// never moves past an open group.
						stackItem = null;
						if(s.Count > 0) stackItem = s.Peek();
						if (stackItem == null || (stackItem is TokenType && (TokenType)stackItem == TokenType.LeftParen))
						{
							s.Push(tokenType);
							break;
						}
						// The incoming operator is pushed once it binds tighter than the top. For
						// "2 + 3 * 4", * (2) beats + (1) and is pushed, giving 2 3 4 * +, which
						// evaluates to 14.
						if (stackItem is TokenType && (PrecedenceOf(tokenType) > PrecedenceOf((TokenType)stackItem)
							|| (tokenType == TokenType.Assignment && (TokenType)stackItem == TokenType.Assignment)))
						{
							s.Push(tokenType);
							break;
						}
						newPostArray.Add(s.Pop());
					}
					break;
				// Only Unknown reaches here, since every other TokenType has its own case.
				default:
					throw new Bridevel.Data.DataManagerException("MathSyntaxError");
				}
				nextToken = lex.Next();
			}
				
			// Operators left at the end of input are flushed in reverse push order, so the most
			// recently pushed, tighter-binding one is applied first.
			while (s.Count > 0)
			{
				newPostArray.Add(s.Pop());
			}
			// Runs only if tokens follow the last semicolon; otherwise result keeps the last
			// statement's value.
			if(newPostArray.Count > 0) result = PostFix(newPostArray);
			return result;
		}

		/// <summary>
		/// Handlers may set e.SymbolValue; with no handler attached the value stays 0.
		/// </summary>
		protected virtual void OnUnknownSymbol(UnknownSymbolEventArgs e) 
		{
			if(UnknownSymbol != null) UnknownSymbol.Invoke(this, e);
		}

		/// <summary>
		/// Exact upper-cased text is matched first, so keywords such as AND, SIN or TRUE can never
		/// serve as variable names. Other tokens are classified by their first character, so a
		/// token starting with a digit, sign or point is taken as a number and left for
		/// Convert.ToDecimal in Execute to parse.
		/// </summary>
		private TokenType GetTokenType(string token)
		{
			switch(token.ToUpper())
			{
				case "(":
					return TokenType.LeftParen;
				case ")":
					return TokenType.RightParen;
				case ";":
					return TokenType.SemiColon;
				case ",":
					return TokenType.Comma;
				case "=":
					return TokenType.Assignment;
				case "+":
					return TokenType.Add;
				case "-":
					return TokenType.Subtract;
				case "*":
					return TokenType.Multiply;
				case "/":
					return TokenType.Divide;
				case "==":
				case "EQUALS":
					return TokenType.Equality;
				case "<":
					return TokenType.LessThan;
				case "<=":
					return TokenType.LessThanOrEqual;
				case ">":
					return TokenType.GreaterThan;
				case ">=":
					return TokenType.GreaterThanOrEqual;
				case "!=":
				case "<>":
					return TokenType.NotEqual;
				case "&&":
				case "AND":
					return TokenType.And;
				case "||":
				case "OR":
					return TokenType.Or;
				case "!":
				case "NOT":
					return TokenType.Not;
				case "SIN":
					return TokenType.Sin;
				case "COS":
					return TokenType.Cos;
				case "TAN":
					return TokenType.Tan;
				case "ABS":
					return TokenType.Abs;
				case "CEIL":
					return TokenType.Ceil;
				case "FLOOR":
					return TokenType.Floor;
				case "ROUND":
					return TokenType.Round;
				case "TRUNCATE":
				case "TRUNC":
					return TokenType.Trunc;
				case "POWER":
					return TokenType.Power;
				case "**":
					return TokenType.PowerOperator;
				case "SQRT":
					return TokenType.Sqrt;
				case "EXP":
					return TokenType.Exp;
				case "LOG":
					return TokenType.Log;
				case "LOG10":
					return TokenType.Log10;
				case "TRUE":
					return TokenType.True;
				case "FALSE":
					return TokenType.False;
				default:
					// Only single quotes mark a literal here; a token in double quotes or #
					// delimiters falls through to the later checks.
					if(token.StartsWith("\'") && token.EndsWith("\'"))
					{
						return TokenType.StringLiteral;
					}
					else if(char.IsLetter(token[0]) || (token.StartsWith("[") && token.EndsWith("]")))
					{
						return TokenType.Variable;
					}
					else if(char.IsDigit(token[0]) || token[0] == '-' || token[0] == '+' || token[0] == '.')
					{
						return TokenType.Number;
					}
					else 
					{
						return TokenType.Unknown;
					}					
					
			}
		}

		/// <summary>
		/// Evaluates one postfix list on a value stack. Plain items (decimals, bools, quoted
		/// literals and variable names) are pushed unchanged; each TokenType pops its operands and
		/// pushes its result. Most arithmetic stays in decimal, but the trig, ceiling, floor,
		/// power, root, exp and log functions push doubles, which later Convert calls turn back as
		/// needed.
		/// </summary>
		private object PostFix(ArrayList postFixArray)
		
		{
			double doubleValue;
			object retVal;
			Stack s = new Stack();
			foreach (object item in postFixArray)
			{
				// The try covers a single item, so with IgnoreMathErrors a failing operator yields
				// 0 and the rest of the list is still evaluated.
				try
				{
				if(item is TokenType)
				{
					// It's a TokenType so get the value and operate on the stack
					TokenType t = (TokenType)item;
					switch (t)
					{
						case TokenType.Add:
							if(s.Count < 2) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							object v2 = GetValue(s.Pop());
							object v1 = GetValue(s.Pop());
							// If either side is a string the two are concatenated and wrapped in
							// quotes again, so a later GetValue still treats the result as a
							// literal: 'AB' + 1 gives AB1.
							if(v1 is string || v2 is string)
							{
								s.Push("\'" + Convert.ToString(v1) + Convert.ToString(v2) + "\'");
							}
							else
							{
								s.Push(Convert.ToDecimal(v1) + Convert.ToDecimal(v2));
							}
							
							break;
						case TokenType.Subtract:
							if(s.Count < 2) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							// The right operand is on top and is popped first, so the postfix list
							// 7 2 - computes 7 - 2.
							v2 = GetValue(s.Pop());
							v1 = GetValue(s.Pop());
							s.Push(Convert.ToDecimal(v1) - Convert.ToDecimal(v2));
							break;
						case TokenType.Multiply:
							if(s.Count < 2) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							v2 = GetValue(s.Pop());
							v1 = GetValue(s.Pop());
							s.Push(Convert.ToDecimal(v1) * Convert.ToDecimal(v2));
							break;
						case TokenType.Divide:
							if(s.Count < 2) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							v2 = GetValue(s.Pop());
							v1 = GetValue(s.Pop());
							s.Push(Convert.ToDecimal(v1) / Convert.ToDecimal(v2));
							break;
						case TokenType.Equality:
							if(s.Count < 2) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							v2 = GetValue(s.Pop());
							v1 = GetValue(s.Pop());
							// DataRow.Compare decides the ordering; the six comparison cases
							// differ only in how its result is tested against zero.
							s.Push(Bridevel.Data.DataRow.Compare(v1, v2) == 0);
							break;
						case TokenType.LessThan:
							if(s.Count < 2) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							v2 = GetValue(s.Pop());
							v1 = GetValue(s.Pop());
							s.Push(Bridevel.Data.DataRow.Compare(v1, v2) < 0);
							break;
						case TokenType.LessThanOrEqual:
							if(s.Count < 2) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							v2 = GetValue(s.Pop());
							v1 = GetValue(s.Pop());
							s.Push(Bridevel.Data.DataRow.Compare(v1, v2) <= 0);
							break;
						case TokenType.GreaterThan:
							if(s.Count < 2) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							v2 = GetValue(s.Pop());
							v1 = GetValue(s.Pop());
							s.Push(Bridevel.Data.DataRow.Compare(v1, v2) > 0);
							break;
						case TokenType.GreaterThanOrEqual:
							if(s.Count < 2) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							v2 = GetValue(s.Pop());
							v1 = GetValue(s.Pop());
							s.Push(Bridevel.Data.DataRow.Compare(v1, v2) >= 0);
							break;
						case TokenType.NotEqual:
							if(s.Count < 2) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							v2 = GetValue(s.Pop());
							v1 = GetValue(s.Pop());
							s.Push(Bridevel.Data.DataRow.Compare(v1, v2) != 0);
							break;
						case TokenType.And:
							if(s.Count < 2) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							v2 = GetValue(s.Pop());
							v1 = GetValue(s.Pop());
							// And and Or accept only bools, as produced by comparisons or TRUE and
							// FALSE; numbers are rejected rather than converted. Both operands are
							// always evaluated.
							if(!(v1 is bool)  || !(v2 is bool))
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							s.Push((bool)v1 && (bool)v2);
							break;
						case TokenType.Or:
							if(s.Count < 2) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							v2 = GetValue(s.Pop());
							v1 = GetValue(s.Pop());
							if(!(v1 is bool)  || !(v2 is bool))
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							s.Push((bool)v1 || (bool)v2);
							break;
						case TokenType.Not:
							if(s.Count < 1) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							v1 = GetValue(s.Pop());
							if(!(v1 is bool) )
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							s.Push(!(bool)v1);
							break;
						case TokenType.Assignment:
							if(s.Count < 2) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							// Only the right-hand value is resolved. The left operand is still the
							// raw name because operands are resolved only when an operator
							// consumes them, so a number or bool on the left is refused.
							v1 = GetValue(s.Pop());
							if(!(s.Peek() is string))
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							string sVar = (string)s.Pop();
							// A new name is added to the collection and an existing one is updated
							// in place, in both cases as a decimal. The assigned value is then
							// pushed as the result so it can feed an enclosing assignment.
							if(symbolCollection[sVar] == null)
							{
								symbolCollection.Add(sVar, Convert.ToDecimal(v1));
							}
							else
							{
								symbolCollection[sVar].SymbolValue = Convert.ToDecimal(v1);
							}
							s.Push(v1);
							break;
						case TokenType.Sin:
							if(s.Count < 1) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							v1 = GetValue(s.Pop());
							doubleValue = System.Math.Sin(Convert.ToDouble(v1));
							// A NaN or infinite result is reported as MathResultIllegal with the
							// function's name; the same check follows each double-valued function
							// below.
							if(double.IsNaN(doubleValue) || double.IsInfinity(doubleValue))
							{
								throw new Bridevel.Data.DataManagerException("MathResultIllegal",
									"Sine");
							}
							s.Push(doubleValue);
							break;
						case TokenType.Cos:
							if(s.Count < 1) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							v1 = GetValue(s.Pop());
							doubleValue = System.Math.Cos(Convert.ToDouble(v1));
							if(double.IsNaN(doubleValue) || double.IsInfinity(doubleValue))
							{
								throw new Bridevel.Data.DataManagerException("MathResultIllegal",
									"Cosine");
							}
							s.Push(doubleValue);
							break;
						case TokenType.Tan:
							if(s.Count < 1) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							v1 = GetValue(s.Pop());
							doubleValue = System.Math.Tan(Convert.ToDouble(v1));
							if(double.IsNaN(doubleValue) || double.IsInfinity(doubleValue))
							{
								throw new Bridevel.Data.DataManagerException("MathResultIllegal",
									"Tangent");
							}
							s.Push(doubleValue);
							break;
						case TokenType.Abs:
							if(s.Count < 1) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							v1 = GetValue(s.Pop());
							// Abs stays in decimal, so it needs no NaN check.
							s.Push(System.Math.Abs(Convert.ToDecimal(v1)));
							break;
						case TokenType.Ceil:
							if(s.Count < 1) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							v1 = GetValue(s.Pop());
							doubleValue = System.Math.Ceiling(Convert.ToDouble(v1));
							if(double.IsNaN(doubleValue) || double.IsInfinity(doubleValue))
							{
								throw new Bridevel.Data.DataManagerException("MathResultIllegal",
									"Ceiling");
							}
							s.Push(doubleValue);
							break;
						case TokenType.Floor:
							if(s.Count < 1) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							v1 = GetValue(s.Pop());
							doubleValue = System.Math.Floor(Convert.ToDouble(v1));
							if(double.IsNaN(doubleValue) || double.IsInfinity(doubleValue))
							{
								throw new Bridevel.Data.DataManagerException("MathResultIllegal",
									"Floor");
							}
							s.Push(doubleValue);
							break;
						case TokenType.Trunc:
							// TRUNC and ROUND take two arguments: the value, then the number of
							// decimal places.
							if(s.Count < 2) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							v2 = GetValue(s.Pop());
							v1 = GetValue(s.Pop());
							// The scale must be whole. Convert.ToInt32 rounds, so 2.5 becomes 2,
							// which differs from 2.5 and throws MathScaleInvalid.
							if(Convert.ToDecimal(v2) != Convert.ToInt32(v2))
							{
								throw new Bridevel.Data.DataManagerException("MathScaleInvalid");
							}
							// Math.Pow gives a double, such as 100 for scale 2, which is cast to
							// decimal. A negative scale gives a fraction, so scale -1 turns 157
							// into 150.
							decimal factor = (decimal)System.Math.Pow(10, Convert.ToDouble(v2));
							// Truncating the scaled value moves it toward zero: 3.789 with
							// scale 2 gives 378.9, which truncates to 378, so the result is 3.78.
							s.Push(decimal.Truncate(Convert.ToDecimal(v1) * factor)/factor);
							break;
						case TokenType.Round:
							if(s.Count < 2) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							v2 = GetValue(s.Pop());
							v1 = GetValue(s.Pop());
							if(Convert.ToDecimal(v2) != Convert.ToInt32(v2))
							{
								throw new Bridevel.Data.DataManagerException("MathScaleInvalid");
							}
							s.Push(MathExtensions.DecimalRound(Convert.ToDecimal(v1), Convert.ToInt32(v2)));
							break;
						case TokenType.PowerOperator:
						// POWER(x, y) and x ** y share one case, since both leave x and y on the
						// stack in that order. At precedence 2, ** groups left to right, so 2 ** 3
						// ** 2 gives 64.
						case TokenType.Power:
							if(s.Count < 2) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							v2 = GetValue(s.Pop());
							v1 = GetValue(s.Pop());
							doubleValue = System.Math.Pow(Convert.ToDouble(v1), Convert.ToDouble(v2));
							if(double.IsNaN(doubleValue) || double.IsInfinity(doubleValue))
							{
								throw new Bridevel.Data.DataManagerException("MathResultIllegal",
									"Power");
							}
							s.Push(doubleValue);
							break;
						case TokenType.Sqrt:
							if(s.Count < 1) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							v1 = GetValue(s.Pop());
							// A negative argument gives NaN and so raises MathResultIllegal.
							doubleValue = System.Math.Sqrt(Convert.ToDouble(v1));
							if(double.IsNaN(doubleValue) || double.IsInfinity(doubleValue))
							{
								throw new Bridevel.Data.DataManagerException("MathResultIllegal",
									"SquareRoot");
							}
							s.Push(doubleValue);
							break;
						case TokenType.Exp:
							if(s.Count < 1) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							v1 = GetValue(s.Pop());
							doubleValue = System.Math.Exp(Convert.ToDouble(v1));
							if(double.IsNaN(doubleValue) || double.IsInfinity(doubleValue))
							{
								throw new Bridevel.Data.DataManagerException("MathResultIllegal",
									"Exp");
							}
							s.Push(doubleValue);
							break;
						case TokenType.Log:
							if(s.Count < 1) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							v1 = GetValue(s.Pop());
							// Log of 0 gives negative infinity and log of a negative number gives
							// NaN; both are reported as MathResultIllegal.
							doubleValue = System.Math.Log(Convert.ToDouble(v1));
							if(double.IsNaN(doubleValue) || double.IsInfinity(doubleValue))
							{
								throw new Bridevel.Data.DataManagerException("MathResultIllegal",
									"Log");
							}
							s.Push(doubleValue);
							break;
						case TokenType.Log10:
							if(s.Count < 1) 
							{
								throw new Bridevel.Data.DataManagerException("MathSyntaxError");
							}
							v1 = GetValue(s.Pop());
							doubleValue = System.Math.Log10(Convert.ToDouble(v1));
							if(double.IsNaN(doubleValue) || double.IsInfinity(doubleValue))
							{
								throw new Bridevel.Data.DataManagerException("MathResultIllegal",
									"Log10");
							}
							s.Push(doubleValue);
							break;
					}
				}
				else
				{
					s.Push(item);
					
				}
				}
				catch(ArithmeticException)
				{
					// Operands are popped before the arithmetic runs, so pushing 0 keeps the stack
					// at the right depth for the operators that follow.
					if(ignoreErrors)
					{
						s.Push(0.0M);
					}
					else
					{
						throw;
					}
				}
			}
			// The top value is the statement's result, passed through GetValue so that a lone
			// variable or literal returns its value. An empty list, such as two semicolons in a
			// row produce, leaves nothing to pop, and Stack.Pop throws InvalidOperationException.
			retVal = GetValue(s.Pop());
			return retVal;
		}

		/// <summary>
		/// Non-strings pass through unchanged. A quoted string loses its quotes, and any other
		/// string is a variable name looked up in the symbol collection. An unknown name raises
		/// UnknownSymbol every time it is met, because the handler's value is returned but not
		/// stored.
		/// </summary>
		private object GetValue(object valueItem)
		{
			if(valueItem is string)
			{
				string valString = (string)valueItem;	// String items are either literals or identifiers
				if(valString.StartsWith("\'") && valString.EndsWith("\'"))
				{
					return valString.Substring(1, valString.Length - 2);	// Special case for literals
				}
				Symbol  symbol = symbolCollection[valString];
				if (symbol == null)
				{
					UnknownSymbolEventArgs args = new UnknownSymbolEventArgs((string)valueItem);
					OnUnknownSymbol(args);
					return args.SymbolValue;
				}
				else
				{
					return symbol.SymbolValue;
				}
			}
			return valueItem;
		}

		/// <summary>
		/// Higher numbers bind tighter. Comparisons (4) rank above And, Or and Not (3), so A &lt; 1
		/// AND B &gt; 2 compares before combining. Not shares level 3 with And, so NOT X AND Y
		/// becomes X NOT Y AND.
		/// </summary>
		private int PrecedenceOf(TokenType tokenType)
		{
			switch(tokenType)
			{
				case TokenType.Assignment:
					return 0;
				case TokenType.Add:
					return 1;
				case TokenType.Subtract:
					return 1;
				case TokenType.Multiply:
					return 2;
				case TokenType.Divide:
					return 2;
				case TokenType.PowerOperator:
					return 2;
				case TokenType.And:
					return 3;
				case TokenType.Or:
					return 3;
				case TokenType.Not:
					return 3;
				case TokenType.Equality:
					return 4;
				case TokenType.LessThan:
					return 4;
				case TokenType.GreaterThan:
					return 4;
				case TokenType.LessThanOrEqual:
					return 4;
				case TokenType.GreaterThanOrEqual:
					return 4;
				case TokenType.NotEqual:
					return 4;
				case TokenType.Sin:
					return 5;
				case TokenType.Cos:
					return 5;
				case TokenType.Tan:
					return 5;
				case TokenType.Abs:
					return 5;
				case TokenType.Ceil:
					return 5;
				case TokenType.Floor:
					return 5;
				case TokenType.Round:
					return 5;
				case TokenType.Trunc:
					return 5;
				case TokenType.Power:
					return 5;
				case TokenType.Sqrt:
					return 5;
				case TokenType.Exp:
					return 5;
				case TokenType.Log:
					return 5;
				case TokenType.Log10:
					return 5;
			}
			return 9;
		}


		/// <summary>
		/// Returns true as soon as a second token appears, so a lone number or name gives false and
		/// "A + 1" gives true. It only tokenises its argument, ignoring ExpressionString and not
		/// checking validity.
		/// </summary>
		public bool IsExpression(string expressionString)
		{
			 Lex lex = new Lex(expressionString);
			string nextToken = lex.Next();
			int count = 0;
			while(nextToken.Length > 0)
			{
				count += 1;
				if(count > 1) return true;
				nextToken = lex.Next();
			}
			return false;
		}
	}
}
