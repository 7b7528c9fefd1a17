/*
 * Evaluates a text formula to a decimal. Lex splits the text into uppercased tokens, Execute turns
 * them into postfix order with an operator stack, and PostFix runs that postfix list on a value
 * stack. Variable names stay as strings in the postfix list and are resolved through GetValue only
 * when an operator consumes them, so an assignment can still see the name it writes to. The symbol
 * collection lasts as long as the object, so values assigned in one Execute call remain for later
 * calls. Names the collection lacks are requested through the UnknownSymbol event.
 */
using System;
using System.Collections;
using System.ComponentModel;

using Bridevel.Data;

namespace Bridevel.Math
{
    /// <summary>
    /// Performs mathematical operations on input expressions while enabling usage of variables and common formulas.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class Expression
    {
        /// <summary>
        /// Kinds of token recognized by GetTokenType. The operator and function members are also
        /// the markers pushed onto the operator stack and into the postfix list, where PostFix
        /// tells them apart from operands by their type.
        /// </summary>
        private enum TokenType {
            Unknown,
            Assignment,
            Add,
            Subtract,
            Multiply,
            Divide,
            PowerOperator,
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
            SemiColon,
            Comma,
            LeftParen,
            RightParen,
            Variable,
            Number
        };

        /// <summary>
        /// Named values read by GetValue and written by assignments in PostFix. It lives as long as
        /// this object, so a name assigned during one Execute call keeps its value for the next
        /// one.
        /// </summary>
        private Symbols symbolCollection = new Symbols();
        /// <summary>
        /// Tokenized afresh on each Execute call, so changing it between calls evaluates the new
        /// text against the same symbol collection.
        /// </summary>
        private string expressionString;
        /// <summary>
        /// When true, PostFix replaces the result of an operation that throws an
        /// ArithmeticException with zero instead of rethrowing.
        /// </summary>
        private bool ignoreErrors;

        /// <summary>
        /// An event that is called when the expression contains variables that are not defined yet.
        /// It will allow the event-handler to return a value for the symbol in the expression.
        /// </summary>
        public event UnknownSymbolEventHandler UnknownSymbol;

        public Expression()
        {
            // Seeds the two constants, which an expression can read as PI and E. An assignment can
            // overwrite them, because assignment updates existing symbols in place.
            this.symbolCollection.Add("PI", 3.14159265358979m);
            this.symbolCollection.Add("E", 2.71828182845904m);
        }

        public Expression(string expressionString)
        {
            this.expressionString = expressionString;
            this.symbolCollection.Add("PI", 3.14159265358979m);
            this.symbolCollection.Add("E", 2.71828182845904m);
        }

        /// <summary>
        /// The expression to be executed when calling the Execute method.
        /// </summary>
        public string ExpressionString
        {
            get 
            { 
                return this.expressionString; 
            }
            set 
            { 
                this.expressionString = value; 
            }
        }

        /// <summary>
        /// Whether to ignore the calculation instead of throwing an exception. For example, this would be 
        /// the result of dividing by zero.
        /// </summary>
        public bool IgnoreMathErrors
        {
            get 
            { 
                return this.ignoreErrors; 
            }
            set 
            { 
                this.ignoreErrors = value; 
            }
        }

        /// <summary>
        /// A collection of variables used in the calculation.
        /// </summary>
        public Symbols Symbols
        {
            get { return this.symbolCollection; }
        }

        /// <summary>
        /// Executes the current expression and returns a result.
        /// </summary>
        public decimal Execute()
        {
            // Lex returns an empty string once the text is used up, which ends the loop below. The
            // lexer splits only on whitespace and on , = ( ) { } ; < > !, so arithmetic operators
            // must be set off by spaces: "2 * 3" gives three tokens, while "2*3" is one token that
            // Convert.ToDecimal rejects.
            Lex lex = new Lex(this.expressionString);
            string token = lex.Next();

            // Holds only TokenType values: pending operators, functions and LeftParen markers.
            // postFixArray receives the output in postfix order as a mix of decimals,
            // variable-name strings and TokenType operators.
            Stack operatorStack = new Stack();
            ArrayList postFixArray = new ArrayList();
            // Stays zero if the text contains no tokens.
            decimal result = 0.0m;

            while (token.Length > 0)
            {
                TokenType type = this.GetTokenType(token);
                switch(type)
                {
                case TokenType.Assignment:
                case TokenType.Add:
                case TokenType.Subtract:
                case TokenType.Multiply:
                case TokenType.Divide:
                case TokenType.PowerOperator:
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
                    // Pops every stacked operator of equal or higher precedence into the output,
                    // then pushes the new one. Popping on equal precedence makes operators
                    // left-associative: "8 - 3 - 2" gives 8 3 - 2 -, which is 3, and "2 ** 3 ** 2"
                    // is (2 ** 3) ** 2 = 64. For "2 + 3 * 4", * outranks + and is pushed above it,
                    // giving 2 3 4 * +, which is 14.
                    while (true)
                    {
                        object operatorObject = null;
                        if (operatorStack.Count > 0)
                        {
                            operatorObject = operatorStack.Peek();
                        }
                        // A null peek means the stack is empty. A LeftParen on top shields the
                        // operators outside the current parentheses from being popped.
                        if (operatorObject == null || (operatorObject is TokenType && (TokenType)operatorObject == TokenType.LeftParen))
                        {
                            operatorStack.Push(type);
                            break;
                        }
                        else if (operatorObject is TokenType && this.PrecedenceOf(type) > this.PrecedenceOf((TokenType)operatorObject))
                        {
                            operatorStack.Push(type);
                            break;
                        }
                        else
                        {
                            postFixArray.Add(operatorStack.Pop());
                        }
                    }
                    break;

                // A semicolon ends one statement. Everything still stacked is flushed, the
                // statement is evaluated at once, and its postfix list is cleared. So "X = 2; X *
                // 3" stores X before the second statement reads it, and it returns 6. Only the
                // value of the last evaluated statement is returned.
                case TokenType.SemiColon:
                    while (operatorStack.Count > 0)
                    {
                        postFixArray.Add(operatorStack.Pop());
                    }
                    result = this.PostFix(postFixArray);
                    postFixArray.Clear();
                    break;

                // A comma closes one function argument. Operators since the last LeftParen are
                // emitted, and that LeftParen is removed and pushed again so the next argument is
                // still inside the parentheses. For "ROUND(2.567, 2)" the postfix list becomes
                // 2.567 2 ROUND, which leaves both arguments on the value stack for PostFix.
                case TokenType.Comma:
                    while (operatorStack.Count > 0)
                    {
                        object item = operatorStack.Pop();
                        if (item is TokenType && (TokenType)item == TokenType.LeftParen)
                        {
                            break;
                        }
                        else
                        {
                            postFixArray.Add(item);
                        }
                    }
                    operatorStack.Push(TokenType.LeftParen);
                    break;

                case TokenType.LeftParen:
                    operatorStack.Push(type);
                    break;

                // Emits operators back to the matching LeftParen, which is discarded. A function
                // name below it stays stacked until an operator of lower or equal precedence, or
                // the end of input, pops it. Without a matching LeftParen, the loop empties the
                // whole stack.
                case TokenType.RightParen:
                    while (operatorStack.Count > 0)
                    {
                        object item = operatorStack.Pop();
                        if (item is TokenType && (TokenType)item == TokenType.LeftParen)
                        {
                            break;
                        }
                        else
                        {
                            postFixArray.Add(item);
                        }
                    }
                    break;

                // Bracketed names lose their first and last characters, so "[MY VAR]" is stored
                // and looked up as "MY VAR". The name goes into the postfix list as a string
                // rather than a value, so Assignment can read it as its target and GetValue
                // resolves it only when it is used.
                case TokenType.Variable:
                    if (token.StartsWith("[") || token.EndsWith("]"))
                    {
                        token = token.Substring(1, token.Length-2);
                    }
                    postFixArray.Add(token);
                    break;

                // A trailing percent sign divides the number by 100, so "15%" becomes 0.15.
                // Convert.ToDecimal parses with the current culture and throws FormatException for
                // text it cannot read.
                case TokenType.Number:
                    if (token.EndsWith("%"))
                        postFixArray.Add(Convert.ToDecimal(token.Substring(0, token.Length-1))/100m);
                    else
                        postFixArray.Add(Convert.ToDecimal(token));
                    break;

                // Reached for tokens that GetTokenType classifies as Unknown, such as braces,
                // quoted text and the comparison tokens the lexer can produce.
                default:
                    throw new DataManagerException("MathSyntaxError");
                }
                token = lex.Next();
            }

            while (operatorStack.Count > 0)
            {
                postFixArray.Add(operatorStack.Pop());
            }

            // For a text ending in a semicolon the list is empty here, so result keeps the last
            // statement's value.
            if (postFixArray.Count > 0)
            {
                result = this.PostFix(postFixArray);
            }
            return result;
        }

        /// <summary>
        /// Generates a UnknownSymbol event for when there is a variable in the expression
        /// that cannot be determined.
        /// </summary>
        /// <param name="args">The event arguments.</param>
        protected virtual void OnUnknownSymbol(UnknownSymbolEventArgs args)
        {
            // The event is raised only when a handler is attached. GetValue then reads whatever
            // SymbolValue the arguments hold afterward.
            if (this.UnknownSymbol != null)
            {
                this.UnknownSymbol(this, args);
            }
        }

        private TokenType GetTokenType(string token)
        {
            // Keywords are compared after uppercasing, so "sin" and "SIN" name the same function,
            // and TRUNCATE and TRUNC map to one type. The token is never empty here, because
            // Execute stops on an empty token.
            switch(token.ToUpper())
            {
            case "(":     return TokenType.LeftParen;
            case ")":     return TokenType.RightParen;
            case ";":     return TokenType.SemiColon;
            case ",":     return TokenType.Comma;
            case "=":     return TokenType.Assignment;
            case "+":     return TokenType.Add;
            case "-":     return TokenType.Subtract;
            case "*":     return TokenType.Multiply;
            case "/":     return TokenType.Divide;
            case "SIN":   return TokenType.Sin;
            case "COS":   return TokenType.Cos;
            case "TAN":   return TokenType.Tan;
            case "ABS":   return TokenType.Abs;
            case "CEIL":  return TokenType.Ceil;
            case "FLOOR": return TokenType.Floor;
            case "ROUND": return TokenType.Round;
            case "TRUNCATE": return TokenType.Trunc;
            case "TRUNC": return TokenType.Trunc;
            case "POWER": return TokenType.Power;
            case "**":    return TokenType.PowerOperator;
            case "SQRT":  return TokenType.Sqrt;
            case "EXP":   return TokenType.Exp;
            case "LOG":   return TokenType.Log;
            case "LOG10": return TokenType.Log10;
            default:
                // Any other token is a Variable if it starts with a letter or is wrapped in
                // brackets, and a Number if it starts with a digit, sign or point. A lone "+" or
                // "-" has already matched as an operator above.
                if (Char.IsLetter(token[0]) || (token.StartsWith("[") && token.EndsWith("]")))
                {
                    return TokenType.Variable;
                }
                if (Char.IsDigit(token[0]) || token[0] == '-' || token[0] == '+' || token[0] == '.')
                {
                    return TokenType.Number;
                }
                break;
            }
            return TokenType.Unknown;
        }

        /// <summary>
        /// Runs the postfix list left to right: operands are pushed as they come, and each operator
        /// pops its arguments and pushes its result. Binary operators pop the right operand first,
        /// so for 10 4 - value2 is 4 and value1 is 10, giving 6. When values are left over, only
        /// the top one is returned: "2 3" yields 3.
        /// </summary>
        private decimal PostFix(ArrayList postFixArray)
        {
            Stack itemStack = new Stack();
            foreach(object item in postFixArray)
            {
                // Each item gets its own try, so when errors are ignored a failed operation yields
                // zero and evaluation continues. With IgnoreMathErrors set, "1 / 0 + 5" gives 0 +
                // 5 = 5.
                try
                {
                    if (item is TokenType)
                    {
                        double dVal = 0.0;
                        decimal dDVal = 0.0m;
                        decimal value1;
                        decimal value2;
                        decimal power;
                        string symbolName;

                        TokenType type = (TokenType)item;
                        switch(type)
                        {
                            case TokenType.Add:
                                // Each operator checks the stack depth first, so a missing
                                // operand, as in "5 +", raises MathSyntaxError instead of popping
                                // an empty stack.
                                if (itemStack.Count < 2)
                                    throw new DataManagerException("MathSyntaxError");
                                value2 = GetValue(itemStack.Pop());
                                value1 = GetValue(itemStack.Pop());
                                itemStack.Push(value1 + value2);
                                break;

                            case TokenType.Subtract:
                                if (itemStack.Count < 2)
                                    throw new DataManagerException("MathSyntaxError");
                                value2 = GetValue(itemStack.Pop());
                                value1 = GetValue(itemStack.Pop());
                                itemStack.Push(value1 - value2);
                                break;

                            case TokenType.Multiply:
                                if (itemStack.Count < 2)
                                    throw new DataManagerException("MathSyntaxError");
                                value2 = GetValue(itemStack.Pop());
                                value1 = GetValue(itemStack.Pop());
                                itemStack.Push(value1 * value2);
                                break;

                            case TokenType.Divide:
                                if (itemStack.Count < 2)
                                    throw new DataManagerException("MathSyntaxError");
                                value2 = GetValue(itemStack.Pop());
                                value1 = GetValue(itemStack.Pop());
                                itemStack.Push(value1 / value2);
                                break;

                            // The value is resolved first, and the item below it must still be an
                            // unresolved name string. A number on the left, as in "3 = 4", is a
                            // syntax error. The symbol is updated in place or added, and the
                            // assigned value is pushed so the assignment can be used as a value.
                            case TokenType.Assignment:
                                if (itemStack.Count < 2)
                                    throw new DataManagerException("MathSyntaxError");
                                value1 = GetValue(itemStack.Pop());
                                if (!(itemStack.Peek() is string))
                                    throw new DataManagerException("MathSyntaxError");
                                symbolName = (string)(itemStack.Pop());
                                if (this.symbolCollection[symbolName]==null)
                                    this.symbolCollection.Add(symbolName, value1);
                                else
                                    this.symbolCollection[symbolName].SymbolValue = value1;
                                itemStack.Push(value1);
                                break;

                            case TokenType.Sin:
                                if (itemStack.Count < 1)
                                    throw new DataManagerException("MathSyntaxError");
                                value1 = GetValue(itemStack.Pop());
                                // The trigonometric functions take radians and are computed on the
                                // double form of the value. NaN or infinity is rejected before the
                                // result is converted back to decimal.
                                dVal = System.Math.Sin((double)value1);
                                if (double.IsNaN(dVal) || double.IsInfinity(dVal))
                                    throw new DataManagerException("MathResultIllegal", new string[]{"Sine"});
                                dDVal = Convert.ToDecimal(dVal);
                                itemStack.Push(dDVal);
                                break;

                            case TokenType.Cos:
                                if (itemStack.Count < 1)
                                    throw new DataManagerException("MathSyntaxError");
                                value1 = GetValue(itemStack.Pop());
                                dVal = System.Math.Cos((double)value1);
                                if (double.IsNaN(dVal) || double.IsInfinity(dVal))
                                    throw new DataManagerException("MathResultIllegal", new string[]{"Cosine"});
                                dDVal = Convert.ToDecimal(dVal);
                                itemStack.Push(dDVal);
                                break;

                            case TokenType.Tan:
                                if (itemStack.Count < 1)
                                    throw new DataManagerException("MathSyntaxError");
                                value1 = GetValue(itemStack.Pop());
                                dVal = System.Math.Tan((double)value1);
                                if (double.IsNaN(dVal) || double.IsInfinity(dVal))
                                    throw new DataManagerException("MathResultIllegal", new string[]{"Tangent"});
                                dDVal = Convert.ToDecimal(dVal);
                                itemStack.Push(dDVal);
                                break;

                            // Abs works on the decimal directly, with no double conversion and no
                            // result check.
                            case TokenType.Abs:
                                if (itemStack.Count < 1)
                                    throw new DataManagerException("MathSyntaxError");
                                value1 = GetValue(itemStack.Pop());
                                itemStack.Push(System.Math.Abs(value1));
                                break;

                            case TokenType.Ceil:
                                if (itemStack.Count < 1)
                                    throw new DataManagerException("MathSyntaxError");
                                value1 = GetValue(itemStack.Pop());
                                // Ceiling and Floor are computed on the double form of the value.
                                // CEIL(2.1) gives 3 and FLOOR(-2.1) gives -3.
                                dVal = System.Math.Ceiling((double)value1);
                                if (double.IsNaN(dVal) || double.IsInfinity(dVal))
                                    throw new DataManagerException("MathResultIllegal", new string[]{"Ceiling"});
                                dDVal = Convert.ToDecimal(dVal);
                                itemStack.Push(dDVal);
                                break;

                            case TokenType.Floor:
                                if (itemStack.Count < 1)
                                    throw new DataManagerException("MathSyntaxError");
                                value1 = GetValue(itemStack.Pop());
                                dVal = System.Math.Floor((double)value1);
                                if (double.IsNaN(dVal) || double.IsInfinity(dVal))
                                    throw new DataManagerException("MathResultIllegal", new string[]{"Floor"});
                                dDVal = Convert.ToDecimal(dVal);
                                itemStack.Push(dDVal);
                                break;

                            case TokenType.Trunc:
                                if (itemStack.Count < 2)
                                    throw new DataManagerException("MathSyntaxError");
                                value2 = GetValue(itemStack.Pop());
                                value1 = GetValue(itemStack.Pop());
                                // The scale must be a whole number. Convert.ToInt32 rounds 2.5 to
                                // 2, which differs from 2.5, so TRUNC(x, 2.5) raises
                                // MathScaleInvalid.
                                if (value2 != Convert.ToInt32(value2))
                                    throw new DataManagerException("MathScaleInvalid");
                                // A negative scale truncates to the left of the point: TRUNC(1234,
                                // -2) scales by 0.01 to 12.34, truncates to 12, and divides back
                                // to 1200.
                                power = (decimal)System.Math.Pow(10.0, (double)value2);
                                // Truncating the scaled value drops the extra digits toward zero.
                                // For TRUNC(2.567, 2): 256.7 truncates to 256, so the result
                                // is 2.56.
                                itemStack.Push(decimal.Truncate(value1 * power) / power);
                                break;

                            case TokenType.Round:
                                if (itemStack.Count < 2)
                                    throw new DataManagerException("MathSyntaxError");
                                value2 = GetValue(itemStack.Pop());
                                value1 = GetValue(itemStack.Pop());
                                if (value2 != Convert.ToInt32(value2))
                                    throw new DataManagerException("MathScaleInvalid");
                                // System.Math.Round on a decimal rounds midpoints to even, so
                                // ROUND(2.345, 2) gives 2.34 while ROUND(2.355, 2) gives 2.36.
                                itemStack.Push(System.Math.Round(value1, (int)value2));
                                break;

                            // The ** operator and the POWER function share one path, so both 2 **
                            // 3 and POWER(2, 3) give 8. Convert.ToDecimal throws OverflowException
                            // for double results beyond the decimal range, and the catch below
                            // handles that like other arithmetic errors.
                            case TokenType.PowerOperator:
                            case TokenType.Power:
                                if (itemStack.Count < 2)
                                    throw new DataManagerException("MathSyntaxError");
                                value2 = GetValue(itemStack.Pop());
                                value1 = GetValue(itemStack.Pop());
                                dVal = System.Math.Pow((double)value1, (double)value2);
                                if (double.IsNaN(dVal) || double.IsInfinity(dVal))
                                    throw new DataManagerException("MathResultIllegal", new string[]{"Power"});
                                dDVal = Convert.ToDecimal(dVal);
                                itemStack.Push(dDVal);
                                break;

                            case TokenType.Sqrt:
                                if (itemStack.Count < 1)
                                    throw new DataManagerException("MathSyntaxError");
                                value1 = GetValue(itemStack.Pop());
                                // A negative argument gives NaN and is rejected, so SQRT(-4)
                                // raises MathResultIllegal.
                                dVal = System.Math.Sqrt((double)value1);
                                if (double.IsNaN(dVal) || double.IsInfinity(dVal))
                                    throw new DataManagerException("MathResultIllegal", new string[]{"SquareRoot"});
                                dDVal = Convert.ToDecimal(dVal);
                                itemStack.Push(dDVal);
                                break;

                            case TokenType.Exp:
                                if (itemStack.Count < 1)
                                    throw new DataManagerException("MathSyntaxError");
                                value1 = GetValue(itemStack.Pop());
                                // EXP(100) is about 2.7e43, which is finite as a double but too
                                // large for decimal, so it fails in Convert.ToDecimal rather than
                                // at the NaN check.
                                dVal = System.Math.Exp((double)value1);
                                if (double.IsNaN(dVal) || double.IsInfinity(dVal))
                                    throw new DataManagerException("MathResultIllegal", new string[]{"Exp"});
                                dDVal = Convert.ToDecimal(dVal);
                                itemStack.Push(dDVal);
                                break;

                            case TokenType.Log:
                                if (itemStack.Count < 1)
                                    throw new DataManagerException("MathSyntaxError");
                                value1 = GetValue(itemStack.Pop());
                                // Natural logarithm. LOG(0) gives negative infinity and a negative
                                // argument gives NaN, and both are rejected.
                                dVal = System.Math.Log((double)value1);
                                if (double.IsNaN(dVal) || double.IsInfinity(dVal))
                                    throw new DataManagerException("MathResultIllegal", new string[]{"Log"});
                                dDVal = Convert.ToDecimal(dVal);
                                itemStack.Push(dDVal);
                                break;

                            case TokenType.Log10:
                                if (itemStack.Count < 1)
                                    throw new DataManagerException("MathSyntaxError");
                                value1 = GetValue(itemStack.Pop());
                                dVal = System.Math.Log10((double)value1);
                                if (double.IsNaN(dVal) || double.IsInfinity(dVal))
                                    throw new DataManagerException("MathResultIllegal", new string[]{"Log10"});
                                dDVal = Convert.ToDecimal(dVal);
                                itemStack.Push(dDVal);
                                break;
                        }
                    }
                    else
                    {
                        itemStack.Push(item);
                    }
                }
                catch(ArithmeticException)
                {
                    // Applies to ArithmeticException and its subclasses, such as
                    // DivideByZeroException from decimal division and OverflowException from the
                    // conversions. The failed operation's operands are already popped, so the zero
                    // replaces its result.
                    if (!ignoreErrors)
                    {
                        throw;
                    }
                    itemStack.Push(0.0m);
                }
            }
            return GetValue(itemStack.Pop());
        }

        private decimal GetValue(object valueItem)
        {
            // Strings are symbol names. A known symbol yields its stored value. An unknown one
            // raises UnknownSymbol and returns the value left in the event arguments without
            // adding it to the collection, so "X + X" with X undefined raises the event twice. Any
            // item that is neither a string nor a decimal counts as zero.
            if (valueItem is string)
            {
                Symbol symbol = this.symbolCollection[(string)valueItem];
                if (symbol==null)
                {
                    UnknownSymbolEventArgs unknownEventArgs = new UnknownSymbolEventArgs((string)valueItem);
                    this.OnUnknownSymbol(unknownEventArgs);
                    return unknownEventArgs.SymbolValue;
                }
                return symbol.SymbolValue;
            }
            else if (valueItem is decimal)
            {
                return (decimal)valueItem;
            }
            else
            {
                return 0.0m;
            }
        }

        private int PrecedenceOf(TokenType tokenType)
        {
            // Assignment ranks lowest, so the whole right-hand side is evaluated before the store:
            // "X = 3 + 4" becomes X 3 4 + = and stores 7. Functions rank highest, so a function
            // applied to a parenthesized argument is emitted before any operator that follows it.
            switch(tokenType)
            {
            case TokenType.Assignment:
                return 0;

            case TokenType.Add:
            case TokenType.Subtract:
                return 1;

            case TokenType.Multiply:
            case TokenType.Divide:
                return 2;

            case TokenType.PowerOperator:
                return 3;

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
                return 4;

            default:
                return 9;
            }
        }
    }
}
