/*
 * Turns a simplified SQL text into the SQL dialect of the DBMS set on the query's instance, in two
 * passes. TranslateStatement first runs Parse. Parse is a state machine driven by tokens, and it
 * builds a tree of private Item objects: a Stmt holds select, from, where, group, having and order
 * lists, plus chained union statements and nested subselects. BuildSql then expands wildcards
 * against the instance's table metadata and writes each clause back out. It sends tokens through
 * TranslateToken and table names through TranslateTableName, so date literals, null functions,
 * joins and aliases take the target dialect's form. Both passes recurse for subselects and unions.
 */
using System;
using System.Collections;
using System.Text;
using System.Xml.Serialization;
using Bridevel.Data;
using System.Globalization;

namespace Bridevel.Data
{
	/// <summary>
	/// Translates a BasicSQL statement into a data base specific SQL statement.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public class StatementTranslator
	{
		// Private fields

		private String inputStatement;
		/// <summary>
		/// Supplies the DBMS type, the dataspace and table metadata used to expand wildcards, and
		/// the translation of table names.
		/// </summary>
		private Query query;
		/// <summary>
		/// Read once from the query's instance; every dialect branch in BuildSql and TranslateToken
		/// switches on it.
		/// </summary>
		private DbmsType dbmsType;
		/// <summary>
		/// Carries UNION ALL between parser states: a UNION token resets it to false, a following
		/// ALL sets it, and the next SELECT copies it onto the new union Stmt.
		/// </summary>
		private bool makeUnionAll;



		// Constructors

		public StatementTranslator(Query query, String inputStatement) {
			// The DBMS type is captured here, so each translator produces output for one dialect.
			this.query = query;
			this.dbmsType = query.Instance.DbmsType;
			this.inputStatement = inputStatement;
		}



		// Enums
			
		public enum ItemType
		{
			/// <summary>
			/// Tag stored by each Item subclass in its constructor: Statement for Stmt, and one
			/// value for each clause item class.
			/// </summary>
			Statement,
			SelectItem,
			FromItem,
			GroupItem,
			HavingItem,
			OrderItem,
			CondItem
		}



		// Public methods

		public String TranslateStatement() {
			// Parse throws DataManagerException on a syntax error, so the error surfaces before
			// any SQL is built.
			Stmt stmt = Parse(inputStatement);
			String outputStatement = BuildSql(stmt);
			return outputStatement;
		}



		// Private parsing methods

		private Stmt Parse(String inputStatement) {
			// Each token moves the state kept in status; the comment on each case names the
			// position reached. scopeStack holds what new children attach to: the root Stmt, an
			// open IFNULL, aggregate or bracketed item, or a union Stmt. statusStack is pushed and
			// popped alongside it when such a scope opens and closes. The first token the current
			// state does not allow sets hasError and ends the loop.
			int status = 0;
			// Depth of open brackets inside a select expression; an aggregate or bracketed item
			// closes only when this returns to zero.
			int bracketCount = 0;
			Stmt stmt = null;
			Item item = null;
			Stack scopeStack = new Stack();
			Stack statusStack = new Stack();
			String token = "";
			// Token accepted before the current one, reported together with the rejected token in
			// the syntax error.
			String lastToken = "";
			bool hasError = false;
			Lex lex = new Lex(inputStatement);

			token = lex.Next();
			// The lexer marks the end of input with an empty token, so an empty statement skips
			// the loop and stmt stays null.
			while (token.Length > 0) {
				switch (status) {
					// start
					case 0: {
						// Only SELECT may open a statement; it creates the root Stmt that later
						// clauses reach through scopeStack.
						if (token == "SELECT") {
							stmt = new Stmt();
							scopeStack.Push(stmt);
							status = 1;
						} else {
							hasError = true;
						}
						break;
					}
					// after SELECT
					case 1: {
						// IFNULL and ISNULL both become one select item whose Left and Right hold
						// the two arguments; it is pushed so that states 3 and 5 can reach it with
						// Peek.
						if (token == "IFNULL" || token == "ISNULL") {
							item = AddSelectItem((Stmt)scopeStack.Peek(), token);
							scopeStack.Push(item);
							statusStack.Push(status);
							status = 2;
						} else if (token == "MAX" || token == "MIN" || token == "AVG" || token == "SUM") {
							// Aggregates open a scope too; their argument tokens hang off the item
							// as a chain through Left, and state 19 pops the scope on the closing
							// bracket at depth zero.
							item = AddSelectItem((Stmt)scopeStack.Peek(), token);
							statusStack.Push(status);
							scopeStack.Push(item);
							status = 17;
						} else if (token == "DISTINCT") {
							((Stmt)scopeStack.Peek()).IsDistinct = true;
						} else if (token == "COUNT") {
							// COUNT accepts only the literal form COUNT ( * ), checked by states
							// 14 to 16, and its item is created only once the closing bracket
							// arrives.
							status = 14;
						} else if (token == "(") {
							// A bracketed expression starts as a select item whose token is the
							// bracket itself, and the following tokens chain through Left.
							// Example: ( a + b ) becomes ( -> a -> + -> b -> ), and the closing
							// bracket in state 21 brings bracketCount from 1 to 0 and pops the
							// item.
							bracketCount++;
							item = AddSelectItem((Stmt)scopeStack.Peek(), token);
							scopeStack.Push(item);
							statusStack.Push(status);
							status = 20;
						} else {
							// Any other token is a plain column or value; state 9 then allows a
							// comma, FROM, AS or an arithmetic operator.
							item = AddSelectItem((Stmt)scopeStack.Peek(), token);
							status = 9;
						}
						break;
					}
					// after IFNULL or ISNULL
					case 2: {
						if (token == "(") {
							status = 3;
						} else {
							hasError = true;
						}
						break;
					}
					// after IFNULL or ISNULL (
					case 3: {
						// The reserved-word check keeps a keyword from being taken as the first
						// argument.
						if (IsReservedWord(token) == true) {
							hasError = true;
						} else {
							item = AddLeftSelectItem((SelectItem)scopeStack.Peek(), token);
							status = 4;
						}
						break;
					}
					// after IFNULL or ISNULL ( name
					case 4: {
						if (token == ",") {
							status = 5;
						} else {
							hasError = true;
						}
						break;
					}
					// after IFNULL or ISNULL ( name ,
					case 5: {
						if (IsReservedWord(token) == true) {
							hasError = true;
						} else {
							item = AddRightSelectItem((SelectItem)scopeStack.Peek(), token);
							status = 6;
						}
						break;
					}
					// after IFNULL or ISNULL ( name , name
					case 6: {
						// Closing the IFNULL pops its scope, so the next select item attaches to
						// the enclosing Stmt again.
						if (token == ")") {
							statusStack.Pop();
							item = (Item)scopeStack.Pop();
							status = 9;
						} else {
							hasError = true;
						}
						break;
					}
					// after SELECT token AS
					case 8: {
						if (IsReservedWord(token) == true) {
							hasError = true;
						} else {
							((SelectItem)item).Alias = token;
							status = 9;
						}
						break;
					}	
					// after SELECT token
					case 9: {
						if (token == ",") {
							status = 1;
						} else if (token == "FROM") {
							status = 10;
						} else if (token == "AS") {
							status = 8;
						} else if (token == "+" || token == "*" || token == "-" || token == "/") {
							// An operator after a plain item continues it as a Left chain and
							// switches to the expression states 20 and 21. The item is not pushed,
							// so the Stmt stays on top of scopeStack.
							item = AddLeftSelectItem((SelectItem)item, token);
							status = 20;
						} else {
							hasError = true;
						}
						break;
					}
					// after FROM
					case 10: {
						if (IsReservedWord(token) == true) {
							hasError = true;
						} else {
							// The FROM item's alias defaults to the part after the first dot, so
							// ds.Orders starts with the alias Orders; a later alias token replaces
							// it.
							item = AddFromItem((Stmt)scopeStack.Peek(), token, GetTableName(token));
							status = 11;
						}
						break;
					}
					// after FROM token
					case 11: {
						// After AS the next token is read directly and stored as the alias,
						// without the reserved-word check that the bare alias form gets.
						if (token == "AS") {
							token = lex.Next();
							((FromItem)item).LeftTableAlias = token;
							status = 13;
						} else if (token == ",") {
							status = 10;
						} else if (token == "WHERE") {
							status = 30;
						} else if (token == "GROUP") {
							status = 40;
						} else if (token == "HAVING") {
							status = 50;
						} else if (token == "ORDER") {
							status = 60;
						} else if (token == "UNION") {
							makeUnionAll = false;
							status = 70;
						} else if (token == "LEFT") {
							// LEFT must be followed by OUTER (state 22); OUTER on its own is also
							// taken as LEFT OUTER.
							status = 22;
						} else if (token == "OUTER") {
							((FromItem)item).JoinType = "LEFT OUTER";
							status = 12;
						} else if (token == "INNER") {
							((FromItem)item).JoinType = token;
							status = 12;
						} else if (IsReservedWord(token) == true) {
							hasError = true;
						} else {
							((FromItem)item).LeftTableAlias = token;
							// The token just stored was an alias written without AS.
							status = 13;
						}
						break;
					}
					// after LEFT OUTER or INNER
					case 12: {
						// JOIN does not start a new FROM item; the joined table is stored on the
						// same FromItem as its right side.
						if (token == "JOIN") {
							status = 25;
						} else {
							hasError = true;
						}
						break;
					}
					// after FROM token alias
					case 13: {
						if (token == ",") {
							status = 10;
						} else if (token == "WHERE") {
							status = 30;
						} else if (token == "GROUP") {
							status = 40;
						} else if (token == "HAVING") {
							status = 50;
						} else if (token == "ORDER") {
							status = 60;
						} else if (token == "UNION") {
							makeUnionAll = false;
							status = 70;
						} else if (token == "LEFT") {
							status = 22;
						} else if (token == "OUTER") {
							((FromItem)item).JoinType = "LEFT OUTER";
							status = 12;
						} else if (token == "INNER") {
							((FromItem)item).JoinType = token;
							status = 12;
						} else {
							hasError = true;
						}
						break;
					}
					// after COUNT
					case 14: {
						if (token == "(") {
							status = 15;
						} else {
							hasError = true;
						}
						break;
					}
					// after COUNT (
					case 15: {
						if (token == "*") {
							status = 16;
						} else {
							hasError = true;
						}
						break;
					}
					// after COUNT ( *
					case 16: {
						if (token == ")") {
							item = AddSelectItem((Stmt)scopeStack.Peek(), "COUNT(*)");
							status = 9;
						} else {
							hasError = true;
						}
						break;
					}
					// after MIN, MAX, SUM, AVG
					case 17: {
						if (token == "(") {
							status = 18;
						} else {
							hasError = true;
						}
						break;
					}
					// after MIN, MAX, SUM, AVG (
					case 18: {
						if (token == "(") {
							bracketCount++;
							item = AddLeftSelectItem((SelectItem)item, token);
						} else if (IsReservedWord(token) == true) {
							hasError = true;
						} else {
							item = AddLeftSelectItem((SelectItem)item, token);
							status = 19;
						}
						break;
					}
					// after MIN, MAX, SUM, AVG ( name
					case 19: {
						if (token == ")") {
							if (bracketCount == 0) {
								item = (Item)scopeStack.Pop();
								statusStack.Pop();
								status = 9;
							} else {
								item = AddLeftSelectItem((SelectItem)item, token);
								bracketCount--;
							}
						} else if (token == "+" || token == "*" || token == "-" || token == "/") {
							item = AddLeftSelectItem((SelectItem)item, token);
							status = 18;
						} else {
							hasError = true;
						}
						break;
					}
					// after ( and other operators
					case 20: {
						if (token == "(") {
							bracketCount++;
							item = AddLeftSelectItem((SelectItem)item, token);
						} else if (IsReservedWord(token) == true) {
							hasError = true;
						} else {
							item = AddLeftSelectItem((SelectItem)item, token);
							status = 21;
						}
						break;
					}
					// after ( and other operators name
					case 21: {
						if (token == ",") {
							status = 1;
						} else if (token == "FROM") {
							status = 10;
						} else if (token == "AS") {
							status = 8;
						} else if (token == ")") {
							item = AddLeftSelectItem((SelectItem)item, token);
							bracketCount--;
							if (bracketCount == 0 && scopeStack.Peek() is SelectItem) {
								item = (Item)scopeStack.Pop();
								statusStack.Pop();
								status = 9;
							}
						} else if (token == "+" || token == "*" || token == "-" || token == "/") {
							item = AddLeftSelectItem((SelectItem)item, token);
							status = 20;
						} else {
							hasError = true;
						}
						break;
					}
					// after FROM token alias LEFT
					case 22: {
						if (token == "OUTER") {
							((FromItem)item).JoinType = "LEFT OUTER";
							status = 12;
						} else {
							hasError = true;
						}
						break;
					}
					// after LEFT OUTER or INNER JOIN
					case 25: {
						// As with the left table, the right alias defaults to the part of the
						// joined table name after the first dot.
						if (IsReservedWord(token) == true) {
							hasError = true;
						} else {
							((FromItem)item).RightTable = token;
							((FromItem)item).RightTableAlias = GetTableName(token);
							status = 26;
						}
						break;
					}
					// after LEFT OUTER or INNER JOIN token
					case 26: {
						if (token == "AS") {
							token = lex.Next();
							((FromItem)item).RightTableAlias = token;
							status = 27;
						} else if (token == "ON") {
							status = 28;
						} else if (IsReservedWord(token) == true) {
							hasError = true;
						} else {
							((FromItem)item).RightTableAlias = token;
							status = 27;
						}
						break;
					}
					// after LEFT OUTER or INNER JOIN token alias
					case 27: {
						if (token == "ON") {
							status = 28;
						} else {
							hasError = true;
						}
						break;
					}
					// after LEFT OUTER or INNER JOIN token [alias] ON
					case 28: {
						// Each token that is not a clause keyword becomes one ON token of the
						// current FromItem, kept in order, so the whole ON expression is a flat
						// token list.
						if (token == "WHERE") {
							status = 30;
						} else if (token == "GROUP") {
							status = 40;
						} else if (token == "HAVING") {
							status = 50;
						} else if (token == "ORDER") {
							status = 60;
						} else if (token == "UNION") {
							makeUnionAll = false;
							status = 70;
						} else {
							AddCondItem((FromItem)item, token);
						}
						break;
					}
					// after where
					case 30: {
						// WHERE conditions are stored as a flat list of tokens. The exceptions are
						// IFNULL/ISNULL calls, which get a CondItem with Left and Right arguments,
						// and bracketed subselects.
						if (token == "GROUP") {
							status = 40;
						} else if (token == "HAVING") {
							status = 50;
						} else if (token == "ORDER") {
							status = 60;
						} else if (token == "UNION") {
							makeUnionAll = false;
							status = 70;
						} else if (token == "IFNULL" || token == "ISNULL") {
							// The IFNULL condition item joins the WHERE list and is pushed, so
							// that states 33 and 35 attach its two arguments.
							item = AddCondItem((Stmt)scopeStack.Peek(), token);
							scopeStack.Push(item);
							statusStack.Push(status);
							status = 32;
						} else if (token == "(") {
							// A bracket followed by SELECT starts a subselect. Tokens are gathered
							// until the bracket depth returns to zero, joined with single spaces
							// and parsed recursively into a separate Stmt. The closing bracket is
							// consumed but not kept, and BuildSql adds its own brackets later.
							if (lex.PeekNext() == "SELECT") {
								token = lex.Next();

								StringBuilder substatement = new StringBuilder();
								int bracketCounter = 1;
								while(token.Length > 0)
								{
									if (token == "(") bracketCounter++;
									if (token == ")") bracketCounter--;

									if (bracketCounter == 0)
										break;
									else
									{
										if (substatement.Length > 0)
											substatement.Append(" ");

										substatement.Append(token);
										token = lex.Next();
									}
								}

								// The recursive Parse builds its own stacks and status, so the
								// subselect does not change the outer parser's state.
								Stmt subStmt = Parse(substatement.ToString());
								AddCondItem((Stmt)scopeStack.Peek(), subStmt);
							}
							else
							{
								// A bracket not followed by SELECT is kept as an ordinary
								// condition token.
								AddCondItem((Stmt)scopeStack.Peek(), token);
							}
						} else {
							AddCondItem((Stmt)scopeStack.Peek(), token);
						}
						break;
					}
					// after where IFNULL or ISNULL
					case 32: {
						if (token == "(") {
							status = 33;
						} else {
							hasError = true;
						}
						break;
					}
					// after where IFNULL or ISNULL (
					case 33: {
						if (IsReservedWord(token) == true) {
							hasError = true;
						} else {
							item = AddLeftCondItem((CondItem)scopeStack.Peek(), token);
							status = 34;
						}
						break;
					}
					// after where IFNULL or ISNULL ( name
					case 34: {
						if (token == ",") {
							status = 35;
						} else {
							hasError = true;
						}
						break;
					}
					// after where IFNULL or ISNULL ( name ,
					case 35: {
						if (IsReservedWord(token) == true) {
							hasError = true;
						} else {
							item = AddRightCondItem((CondItem)scopeStack.Peek(), token);
							status = 36;
						}
						break;
					}
					// after where IFNULL or ISNULL ( name , value
					case 36: {
						if (token == ")") {
							// Popping returns to the WHERE state, so further condition tokens
							// follow the IFNULL.
							statusStack.Pop();
							scopeStack.Pop();
							status = 30;
						} else {
							hasError = true;
						}
						break;
					}
					// after GROUP
					case 40: {
						if (token == "BY") {
							status = 41;
						} else {
							hasError = true;
						}
						break;
					}
					// after GROUP BY
					case 41: {
						// HAVING or ORDER directly after GROUP BY is accepted and leaves the group
						// list empty.
						if (token == "HAVING") {
							status = 50;
						} else if (token == "ORDER") {
							status = 60;
						} else if (IsReservedWord(token) == true) {
							hasError = true;
						} else {
							AddGroupItem((Stmt)scopeStack.Peek(), token);
							status = 42;
						}
						break;
					}
					// after GROUP BY token
					case 42: {
						if (token == ",") {
							status = 41;
						} else if (token == "UNION") {
							makeUnionAll = false;
							status = 70;
						} else if (token == "HAVING") {
							status = 50;
						} else if (token == "ORDER") {
							status = 60;
						} else {
							hasError = true;
						}
						break;
					}
					// after HAVING
					case 50: {
						if (token == "HAVING") {
							status = 50;
						} else if (token == "ORDER") {
							status = 60;
						} else if (token == "UNION") {
							makeUnionAll = false;
							status = 70;
						} else if (token == "SUM" || token == "AVG" || token == "MIN" || token == "MAX" || token == "COUNT" || token == "AND" || token == "OR") {
							// Aggregate names and AND/OR are reserved words but are allowed here;
							// every accepted token is stored as-is as a HAVING item.
							AddHavingItem((Stmt)scopeStack.Peek(), token);
						} else if (IsReservedWord(token) == true) {
							hasError = true;
						} else {
							AddHavingItem((Stmt)scopeStack.Peek(), token);
						}
						break;
					}
					// after ORDER
					case 60: {
						if (token == "BY") {
							status = 61;
						} else {
							hasError = true;
						}
						break;
					}
					// after ORDER BY
					case 61: {
						if (IsReservedWord(token) == true) {
							hasError = true;
						} else {
							AddOrderItem((Stmt)scopeStack.Peek(), token);
							status = 62;
						}
						break;
					}
					// after ORDER BY token
					case 62: {
						// ASC or DESC is stored as its own OrderItem after the column it follows;
						// BuildSql writes it without a separator.
						if (token == ",") {
							status = 61;
						} else if (token == "ASC" || token == "DESC") {
							AddOrderItem((Stmt)scopeStack.Peek(), token);
							status = 63;
						} else {
							hasError = true;
						}
						break;
					}
					// after ORDER BY token ASC | DESC
					case 63: {
						// After a direction only a comma may follow, so ORDER BY ends the
						// statement it belongs to.
						if (token == ",") {
							status = 61;
						} else {
							hasError = true;
						}
						break;
					}
					// after UNION
					case 70: {
						// The union Stmt is appended to the end of the chain and pushed, so every
						// later clause, including a trailing ORDER BY, is added to it rather than
						// to the first SELECT.
						if (token == "SELECT") {
							item = AddUnionStmt((Stmt)scopeStack.Peek());
							((Stmt)item).IsUnionAll = makeUnionAll;
							statusStack.Push(status);
							scopeStack.Push(item);
							status = 1;
						} else if (token == "ALL") {
							makeUnionAll = true;
						} else {
							hasError = true;
						}
						break;
					}
				}
				if (hasError == true) {
					break;
				}
				lastToken = token;
				token = lex.Next();
			}

			if (hasError == true) {
				// The last accepted token and the rejected one are both passed for the error
				// message.
				throw new DataManagerException("QuerySyntaxError", lastToken, token);
			}
			return stmt;
		}
		
		/// <summary>
		/// Comparisons are exact and case-sensitive, so only the upper-case spellings count as
		/// reserved.
		/// </summary>
		private bool IsReservedWord(String token) {
			if (token == "SELECT") return true;
			if (token == "DISTINCT") return true;
			if (token == "COUNT") return true;
			if (token == "MAX") return true;
			if (token == "MIN") return true;
			if (token == "AVG") return true;
			if (token == "SUM") return true;
			if (token == "FROM") return true;
			if (token == "WHERE") return true;
			if (token == "UNION") return true;
			if (token == "ORDER") return true;
			if (token == "GROUP") return true;
			if (token == "HAVING") return true;
			if (token == "BY") return true;
			if (token == "AND") return true;
			if (token == "OR") return true;
			if (token == "JOIN") return true;
			if (token == "OUTER") return true;
			if (token == "INNER") return true;
			if (token == "AS") return true;
			if (token == "ON") return true;
			if (token == "ASC") return true;
			if (token == "DESC") return true;
			if (token == "ADD") return true;
			if (token == "SUB") return true;
			if (token == "MUL") return true;
			if (token == "DIV") return true;
			return false;
		}
		
		/// <summary>
		/// Appends a new item to the statement's select list and returns it, so the caller can
		/// extend its chain or set its alias.
		/// </summary>
		private SelectItem AddSelectItem(Stmt stmt, String token) {
			SelectItem item = new SelectItem(token);
			stmt.AddSelectItem(item);
			return item;
		}
		
		/// <summary>
		/// Sets the new item as the parent's Left and returns the new item; successive calls
		/// therefore build a singly linked chain in which each token is the Left of the one before.
		/// </summary>
		private SelectItem AddLeftSelectItem(SelectItem parent, String token) {
			SelectItem item = new SelectItem(token);
			parent.Left = item;
			return item;
		}

		/// <summary>
		/// Sets the parent's Right; the parser uses it only for the second IFNULL argument.
		/// </summary>
		private SelectItem AddRightSelectItem(SelectItem parent, String token) {
			SelectItem item = new SelectItem(token);
			parent.Right = item;
			return item;
		}

		private FromItem AddFromItem(Stmt stmt, String table, String alias) {
			FromItem item = new FromItem(table, alias);
			stmt.AddFromItem(item);
			return item;
		}
		
		/// <summary>
		/// ON tokens go to the FromItem, while the overloads below put WHERE tokens on the Stmt.
		/// </summary>
		private CondItem AddCondItem(FromItem fromItem, String token) {
			CondItem item = new CondItem(token);
			fromItem.AddOnItem(item);
			return item;
		}

		private CondItem AddCondItem(Stmt stmt, String token) {
			CondItem item = new CondItem(token);
			stmt.AddWhereItem(item);
			return item;
		}

		/// <summary>
		/// Wraps a parsed subselect so that it takes one place in the WHERE token list.
		/// </summary>
		private CondItem AddCondItem(Stmt stmt, Stmt subStmt) {
			CondItem item = new CondItem(subStmt);
			stmt.AddWhereItem(item);
			return item;
		}

		private CondItem AddLeftCondItem(CondItem parent, String token) {
			CondItem item = new CondItem(token);
			parent.Left = item;
			return item;
		}

		private CondItem AddRightCondItem(CondItem parent, String token) {
			CondItem item = new CondItem(token);
			parent.Right = item;
			return item;
		}

		private GroupItem AddGroupItem(Stmt stmt, String token) {
			GroupItem item = new GroupItem(token);
			stmt.AddGroupItem(item);
			return item;
		}

		private HavingItem AddHavingItem(Stmt stmt, String token) {
			HavingItem item = new HavingItem(token);
			stmt.AddHavingItem(item);
			return item;
		}

		private OrderItem AddOrderItem(Stmt stmt, String token) {
			OrderItem item = new OrderItem(token);
			stmt.AddOrderItem(item);
			return item;
		}

		/// <summary>
		/// The new Stmt is linked through Stmt.AddUnionStmt, so each statement keeps a single
		/// UnionStmt reference.
		/// </summary>
		private Stmt AddUnionStmt(Stmt stmt) {
			Stmt item = new Stmt();
			stmt.AddUnionStmt(item);
			return item;
		}



		// Build SQL methods

		private String BuildSql(Stmt stmt) {
			// Writes clauses in this order: SELECT, FROM, WHERE, the join conditions moved into
			// WHERE for Oracle and SqlBase, GROUP BY, HAVING, UNION, ORDER BY. ExpandWildcards
			// rewrites the select list in place, so it must run before the loop over SelectItems.
			StringBuilder outputStatement = new StringBuilder();

			ExpandWildcards(stmt);

			outputStatement.Append("SELECT");

			if (stmt.IsDistinct == true) {
				outputStatement.Append(" DISTINCT");
			}

			String separator = " ";
			foreach (SelectItem selectItem in stmt.SelectItems) {
				// IFNULL/ISNULL becomes the dialect's null function: ISNULL for SQL Server and
				// IbmAs400Legacy, NVL for Oracle and @NULLVALUE for SqlBase, with both arguments
				// passed through TranslateToken.
				if (selectItem.Token == "IFNULL" || selectItem.Token == "ISNULL") {
					outputStatement.Append(separator);
					switch (dbmsType) {
						case DbmsType.SqlServer:
						case DbmsType.SqlServerLegacy:
						{
							outputStatement.Append("ISNULL(");
							outputStatement.Append(TranslateToken(selectItem.Left.Token));
							outputStatement.Append(", ");
							outputStatement.Append(TranslateToken(selectItem.Right.Token));
							outputStatement.Append(")");
							break;
						}
						case DbmsType.Oracle:
						case DbmsType.OracleLegacy:
						{
							outputStatement.Append("NVL(");
							outputStatement.Append(TranslateToken(selectItem.Left.Token));
							outputStatement.Append(", ");
							outputStatement.Append(TranslateToken(selectItem.Right.Token));
							outputStatement.Append(")");
							break;
						}
						case DbmsType.IbmAs400Legacy:
						{
							outputStatement.Append("ISNULL(");
							outputStatement.Append(TranslateToken(selectItem.Left.Token));
							outputStatement.Append(", ");
							outputStatement.Append(TranslateToken(selectItem.Right.Token));
							outputStatement.Append(")");
							break;
						}
						case DbmsType.SqlBase:
						case DbmsType.SqlBaseLegacy:
						{
							outputStatement.Append("@NULLVALUE(");
							outputStatement.Append(TranslateToken(selectItem.Left.Token));
							outputStatement.Append(", ");
							outputStatement.Append(TranslateToken(selectItem.Right.Token));
							outputStatement.Append(")");
							break;
						}
					}
				} else {
					// Other items write their own token and then their Left chain;
					// AppendSelectItems adds the brackets for MAX, MIN, SUM and AVG.
					String token = TranslateToken(selectItem.Token);
					outputStatement.Append(separator);
					outputStatement.Append(token);
					AppendSelectItems(outputStatement, selectItem);					
				}
				if (selectItem.Alias.Length == 0 && (selectItem.Token == "SYSDATE" || selectItem.Token == "#NOW#") && TranslateToken(selectItem.Token) != "SYSDATE") {
					outputStatement.Append(" AS SYSDATE");
				}
				if (selectItem.Alias.Length > 0) {
					outputStatement.Append(" AS " + selectItem.Alias);
				}
				separator = ", ";
			}
						
			outputStatement.Append(" FROM");
			separator = " ";
			foreach (FromItem fromItem in stmt.FromItems) {
				// Table names must be qualified as dataspace.table, since TranslateTableName
				// throws on a name without a dot.
				String token = TranslateTableName(fromItem.LeftTable);
				outputStatement.Append(separator);
				outputStatement.Append(token);
				if (fromItem.LeftTableAlias.Length > 0) {
					// Oracle and SqlBase write table aliases without AS. Example: FROM ds.Orders
					// with its default alias Orders gives the translated name followed by AS
					// Orders on SQL Server, and by just Orders on Oracle.
					if (dbmsType != DbmsType.Oracle &&
						dbmsType != DbmsType.OracleLegacy &&
						dbmsType != DbmsType.SqlBaseLegacy &&
						dbmsType != DbmsType.SqlBase) {
						outputStatement.Append(" AS");
					}
						
					outputStatement.Append(" " + fromItem.LeftTableAlias);
				}
				if (fromItem.JoinType.Length > 0) {
					// Oracle and SqlBase get no JOIN syntax: the joined table is listed after a
					// comma, and its ON tokens are moved into WHERE further below.
					if (dbmsType == DbmsType.Oracle ||
						dbmsType == DbmsType.OracleLegacy ||
						dbmsType == DbmsType.SqlBaseLegacy ||
						dbmsType == DbmsType.SqlBase) {
						token = TranslateTableName(fromItem.RightTable);
						outputStatement.Append(", " + token);
						if (fromItem.RightTableAlias.Length > 0) {
							outputStatement.Append(" " + fromItem.RightTableAlias);
						}
					} else {
						// Other DBMSs keep the form joinType JOIN table [AS alias] ON, followed by
						// the ON tokens separated by spaces.
						outputStatement.Append(" " + fromItem.JoinType + " JOIN");
						token = TranslateTableName(fromItem.RightTable);
						outputStatement.Append(" " + token);
						if (fromItem.RightTableAlias.Length > 0) {
							if (dbmsType != DbmsType.Oracle &&
								dbmsType != DbmsType.OracleLegacy &&
								dbmsType != DbmsType.SqlBaseLegacy &&
								dbmsType != DbmsType.SqlBase) {
								outputStatement.Append(" AS");
							}
								
							outputStatement.Append(" " + fromItem.RightTableAlias);
						}
						outputStatement.Append(" ON");
						foreach (CondItem onItem in fromItem.OnItems) {
							outputStatement.Append(" ");
							outputStatement.Append(TranslateToken(onItem.Token));
						}
					}
				}
				separator = ", ";
			}

			// Condition tokens are joined with single spaces in parsed order; only IFNULL items
			// and subselects need structure.
			if (stmt.WhereItems.Count > 0) {
				outputStatement.Append(" WHERE");
				foreach (CondItem whereItem in stmt.WhereItems) {
					outputStatement.Append(" ");
					if (whereItem.Token == "IFNULL" ||
						whereItem.Token == "ISNULL") {
						outputStatement.Append(" ");							
						switch (dbmsType) {
							case DbmsType.SqlServer:
							case DbmsType.SqlServerLegacy:
						{
								outputStatement.Append("ISNULL(");
								outputStatement.Append(TranslateToken(whereItem.Left.Token));
								outputStatement.Append(", ");
								outputStatement.Append(TranslateToken(whereItem.Right.Token));
								outputStatement.Append(")");
								break;
							}
							case DbmsType.Oracle:
							case DbmsType.OracleLegacy:
							{
								outputStatement.Append("NVL(");
								outputStatement.Append(TranslateToken(whereItem.Left.Token));
								outputStatement.Append(", ");
								outputStatement.Append(TranslateToken(whereItem.Right.Token));
								outputStatement.Append(")");
								break;
							}
							case DbmsType.IbmAs400Legacy:
							{
								outputStatement.Append("ISNULL(");
								outputStatement.Append(TranslateToken(whereItem.Left.Token));
								outputStatement.Append(", ");
								outputStatement.Append(TranslateToken(whereItem.Right.Token));
								outputStatement.Append(")");
								break;
							}
							case DbmsType.SqlBase:
							case DbmsType.SqlBaseLegacy:
							{
								outputStatement.Append("@NULLVALUE(");
								outputStatement.Append(TranslateToken(whereItem.Left.Token));
								outputStatement.Append(", ");
								outputStatement.Append(TranslateToken(whereItem.Right.Token));
								outputStatement.Append(")");
								break;
							}
						}
					} else {
						// Subselects are rebuilt with a recursive BuildSql call and wrapped in
						// brackets.
						if (whereItem.SubStmt != null)
						{
							outputStatement.Append("( ");
							outputStatement.Append(BuildSql(whereItem.SubStmt));
							outputStatement.Append(" )");
						}
						else
						{
							outputStatement.Append(TranslateToken(whereItem.Token));
						}
					}
				}
			}
			
			// Starts with AND when a WHERE clause already exists and opens one otherwise. After
			// the first moved ON token it switches to AND, so the conditions of several joins are
			// chained together.
			String joinTxt = stmt.WhereItems.Count > 0 ? " AND" : " WHERE";
			if (dbmsType == DbmsType.Oracle ||
				dbmsType == DbmsType.OracleLegacy ||
				dbmsType == DbmsType.SqlBaseLegacy ||
				dbmsType == DbmsType.SqlBase) {
				foreach (FromItem fromItem in stmt.FromItems) {
					if (fromItem.OnItems != null && fromItem.OnItems.Count > 0) {
						// For a LEFT OUTER join, each ON token qualified by the right table's
						// alias or name gets the (+) marker.
						bool outerJoin = fromItem.JoinType == "LEFT OUTER" ? true : false;
						outputStatement.Append(joinTxt);
						foreach (CondItem onItem in fromItem.OnItems) {
							outputStatement.Append(" ");
							outputStatement.Append(TranslateToken(onItem.Token));
							if (outerJoin == true) {
								// Example: ON a.ID = b.AID with right alias b gives a.ID =
								// b.AID(+), because GetTableOrAliasName returns b only for the
								// second column.
								String aliasName = GetTableOrAliasName(onItem.Token);
								if (aliasName == fromItem.RightTableAlias ||
									aliasName == fromItem.RightTable) {
									outputStatement.Append("(+)");
								}
							}
							joinTxt = " AND";
						}
					}
				}
			}

			if (stmt.GroupItems.Count > 0) {
				outputStatement.Append(" GROUP BY");
				separator = " ";
				foreach (GroupItem groupItem in stmt.GroupItems) {
					outputStatement.Append(separator);
					outputStatement.Append(TranslateToken(groupItem.Token));
					separator = ", ";
				}
			}

			if (stmt.HavingItems.Count > 0) {
				outputStatement.Append(" HAVING");
				foreach (HavingItem havingItem in stmt.HavingItems) {
					outputStatement.Append(" ");
					outputStatement.Append(TranslateToken(havingItem.Token));
				}
			}
			
			// The union statement is built recursively and appended after this statement's HAVING.
			// A trailing ORDER BY belongs to the union Stmt, so it comes out at the end of the
			// recursive output.
			Stmt union = stmt.UnionStmt;
			if (union != null) {
				outputStatement.Append(" UNION");
				if (union.IsUnionAll == true) {
					outputStatement.Append(" ALL");
				}
				outputStatement.Append(" ");
				outputStatement.Append(BuildSql(union));
			}
			
			if (stmt.OrderItems.Count > 0) {
				outputStatement.Append(" ORDER BY");
				separator = " ";
				foreach (OrderItem orderItem in stmt.OrderItems) {
					// ASC and DESC follow their column after a single space and do not move the
					// separator. Example: the items a, DESC, b give ORDER BY a DESC, b.
					if (orderItem.Token == "ASC" || orderItem.Token == "DESC") {
						outputStatement.Append(" " + orderItem.Token);
					} else {
						outputStatement.Append(separator);
						outputStatement.Append(TranslateToken(orderItem.Token));
						separator = ", ";
					}
				}
			}
			
			// Marks string literals after =, a comma or IN ( as national strings; for example NAME
			// = 'x' becomes NAME = N'x'. The replaced text no longer contains the search text, so
			// applying this again to nested output from a subselect or union leaves that output
			// unchanged.
			outputStatement.Replace("= '", "= N'");
			outputStatement.Replace(", '", ", N'");
			outputStatement.Replace("IN ( '", "IN ( N'");

			return outputStatement.ToString();
		}



		// Helper Methods

		// Expand wildcards

		private void ExpandWildcards(Stmt stmt) {
			// Handles two forms. A select list that is exactly * is rebuilt from table metadata:
			// the six RECORD_ columns come first when there is one FROM item with no join, the
			// DBMS is not a legacy one and the table is not a view. Then come every column of each
			// left table and every column of each joined table, all unqualified. Otherwise each
			// item ending in .* is replaced by its table's columns, prefixed with the matching
			// FROM alias, and all other items are copied in order.
			if (stmt.SelectItems.Count == 1 && ((SelectItem)stmt.SelectItems[0]).Token == "*") {
				stmt.SelectItems.Clear();

				if (stmt.FromItems.Count == 1 &&
					((FromItem)stmt.FromItems[0]).RightTable.Length == 0 &&
					dbmsType != DbmsType.SqlBaseLegacy &&
					dbmsType != DbmsType.SqlServerLegacy &&
					dbmsType != DbmsType.OracleLegacy &&
					dbmsType != DbmsType.IbmAs400Legacy) {									
					FromItem fromItem = (FromItem)stmt.FromItems[0];
					String dataspaceName = GetDataspaceName(fromItem.LeftTable);
					String tableName = GetTableName(fromItem.LeftTable);
					// The lookup splits the FROM name at the first dot into dataspace and table; a
					// null table is reported as TableNotFound.
					Table table = query.Instance.Dataspaces[dataspaceName].Tables[tableName];
					if(table==null)
						throw new DataManagerException("TableNotFound", dataspaceName, tableName);

					if (table.IsView == false) {
					AddSelectItem(stmt, "RECORD_IDENTITY");
					AddSelectItem(stmt, "RECORD_CREATED");
					AddSelectItem(stmt, "RECORD_MODIFIED");
					AddSelectItem(stmt, "RECORD_USER");
					AddSelectItem(stmt, "RECORD_MODIFY_USER");
					AddSelectItem(stmt, "RECORD_VERSION");
				}
				}
				
				foreach (FromItem fromItem in stmt.FromItems) {
					String dataspaceName = GetDataspaceName(fromItem.LeftTable);
					String tableName = GetTableName(fromItem.LeftTable);
					Table table = query.Instance.Dataspaces[dataspaceName].Tables[tableName];
					if(table==null)
						throw new DataManagerException("TableNotFound", dataspaceName, tableName);

					foreach (Column column in table.Columns) {
						AddSelectItem(stmt, column.Name);
					}
				}
				foreach (FromItem fromItem in stmt.FromItems) {
					if (fromItem.RightTable.Length > 0) {
						String dataspaceName = GetDataspaceName(fromItem.RightTable);
						String tableName = GetTableName(fromItem.RightTable);
						Tables tables = query.Instance.Dataspaces[dataspaceName].Tables;
						// Here a null table makes the Columns access throw NullReferenceException,
						// which is turned into the same TableNotFound error.
						try {
							foreach (Column column in tables[tableName].Columns) {
								AddSelectItem(stmt, column.Name);
							}
						} catch (NullReferenceException) {
							throw new DataManagerException("TableNotFound", dataspaceName, tableName);
						}
					}
				}

			} else {
				// The list is cloned and cleared so it can be refilled in its original order, with
				// each wildcard replaced where it stood.
				ArrayList selectItems = (ArrayList)stmt.SelectItems.Clone();
				stmt.SelectItems.Clear();
				foreach (SelectItem selectItem in selectItems) {
					if (selectItem.Token.EndsWith(".*") == true) {
						String dataspaceName = GetDataspaceName(selectItem.Token);
						// For dataspace.table.* the qualifier is the first two parts passed
						// through TranslateTableName; for alias.* it is the alias. A bare .* gives
						// an empty qualifier and is rejected.
						String aliasName = GetTableOrAliasName(selectItem.Token);
						if (aliasName.Length == 0) {
							throw new DataManagerException("WildcardQualificationInvalid");
						}
						String newAliasName = "";
						String tableName = aliasName;
						// The first FROM item whose left or right alias or table name equals the
						// qualifier decides the dataspace, table and prefix. With no match, the
						// dataspace comes from the item's first part and the qualifier is used as
						// the table name, with no prefix.
						foreach (FromItem fromItem in stmt.FromItems) {
							if (fromItem.LeftTableAlias == aliasName ||
								fromItem.LeftTable == aliasName) {
								newAliasName = fromItem.LeftTableAlias;
								dataspaceName = GetDataspaceName(fromItem.LeftTable);
								tableName = GetTableName(fromItem.LeftTable);
								break;
							} else if (fromItem.RightTableAlias == aliasName ||
								fromItem.RightTable == aliasName) {
								newAliasName = fromItem.RightTableAlias;
								dataspaceName = GetDataspaceName(fromItem.RightTable);
								tableName = GetTableName(fromItem.RightTable);
								break;
							}
						}
						Dataspace dataspace =
							query.Instance.Dataspaces[dataspaceName];
						if (dataspace == null) {
							throw new DataManagerException("WildcardQualificationInvalid");
						}
						foreach (Column column in dataspace.Tables[tableName].Columns) {
							String selectItemName;
							// Example: with FROM ds.Orders o, the item o.* becomes o.<column> once
							// for each column of that table.
							if (newAliasName.Length > 0) {
								selectItemName = newAliasName + "." + column.Name;
							} else {
								selectItemName = column.Name;
							}
							AddSelectItem(stmt, selectItemName);
						}
					} else {
						// The item is copied with its chain and alias; the old item's Left and
						// Right are cleared so the chain belongs only to the copy.
						SelectItem selectItemTo = AddSelectItem(stmt, selectItem.Token);
						selectItemTo.Left = selectItem.Left;
						selectItemTo.Right = selectItem.Right;
						selectItemTo.Alias = selectItem.Alias;
						selectItem.Left = null;
						selectItem.Right= null;
					}
				}
			}
		}

		// Append select items

		private void AppendSelectItems(StringBuilder outputStatement, SelectItem selectItem) {
			// Writes an item's Left chain recursively. Tokens are separated by a space, except
			// that for MAX, MIN, SUM and AVG the first argument follows an opening bracket that is
			// closed after the chain. A Right child is written after a comma. Example: SUM -> a ->
			// * -> b writes SUM(a * b).
			String token;
			bool appendBrackets = false;
			if (selectItem.Token == "MAX" ||
				selectItem.Token == "MIN" ||
				selectItem.Token == "SUM" ||
				selectItem.Token == "AVG") {
				appendBrackets = true;
			}
			if (selectItem.Left != null) {
				token = TranslateToken(selectItem.Left.Token);
				if (appendBrackets == true) {
					outputStatement.Append("(");
				} else {
					outputStatement.Append(" ");
				}
				outputStatement.Append(token);
				AppendSelectItems(outputStatement, selectItem.Left);
				if (selectItem.Right != null) {
					token = TranslateToken(selectItem.Right.Token);
					outputStatement.Append(", " + token);
					AppendSelectItems(outputStatement, selectItem.Right);
				}
				if (appendBrackets == true) {
					outputStatement.Append(")");
				}
			}
		}

		// Translate Tokens

		private string TranslateToken(String token) {
			// SYSDATE and #NOW# map to the current server time. For SQL Server and SQLBase a
			// select item without alias gets "AS SYSDATE" in BuildSql, so the column is still named SYSDATE.
			if (token == "SYSDATE" || token == "#NOW#") {
				switch (dbmsType) {
					case DbmsType.SqlServer :
					case DbmsType.SqlServerLegacy :
					{
						return "GETDATE()";
					}
					case DbmsType.SqlBase :
					case DbmsType.SqlBaseLegacy :
					{
						return "SYSDATETIME";
					}
				}
				return "SYSDATE";
			}
			
			// A token starting with # is a date literal. Its first and last characters are dropped
			// and the rest is parsed with the invariant culture; DateTime.Parse throws
			// FormatException if it cannot be read. The date is then written as CONVERT(DATETIME,
			// '...', 120) for SQL Server, as TO_DATE for Oracle, and as a quoted string for the
			// others. The token must not be empty, since its first character is read.
			if (token[0] == '#') {
				DateTime dt = DateTime.Parse(token.Substring(1, token.Length - 2), CultureInfo.InvariantCulture);
				String val;
				switch (dbmsType) {
					case DbmsType.SqlServer :
					case DbmsType.SqlServerLegacy :
					{
						val = "CONVERT(DATETIME, '" + dt.ToString("yyyy\\-MM\\-dd HH\\:mm\\:ss") + "', 120)";
						break;
					}
					case DbmsType.Oracle:
					case DbmsType.OracleLegacy :
					{
						val = "TO_DATE('" + dt.ToString("yyyy\\-MM\\-dd HH\\:mm\\:ss") +
							"','YYYY-MM-DD HH24:MI:SS')";
						break;
					}
					case DbmsType.SqlBase:
					case DbmsType.SqlBaseLegacy :
					{
						val = "'" + dt.ToString("yyyy\\-MM\\-dd\\-HH\\:mm\\:ss") + "'";
						break;
					}
					case DbmsType.IbmAs400Legacy :
					{
						val = "'" + dt.ToString("yyyy\\-MM\\-dd\\-HH\\.mm\\.ss") + "'";
						break;
					}
					default : 
					{
						val = "'" + dt.ToString("yyyy\\-MM\\-dd HH\\:mm\\:ss") + "'";
						break;
					}
				}
				return val;
			}
			
			// TRUE and FALSE become the numbers 1 and 0.
			if (token == "TRUE") {
				return "1";
			}
			
			if (token == "FALSE") {
				return "0";
			}

			// KEY and INITIAL are wrapped in double quotes so they are written as quoted
			// identifiers.
			if (token == "KEY") {
				return "\"KEY\"";
			}

			if (token == "INITIAL") {
				return "\"INITIAL\"";
			}

			return token;
		}

		// Helper methods

		private string GetTableOrAliasName(String name) {
			// Returns the qualifier of a column reference: a.b gives a, ds.T.c gives
			// TranslateTableName of ds.T, and a name without a dot gives an empty string.
			int p = name.IndexOf('.');
			if (p >= 0) {
				int p2 = name.IndexOf('.', p + 1);
				if (p2 >= 0) {
					return TranslateTableName(name.Substring(0, p2));
				} else {
					return name.Substring(0, p);
				}
			} else {
				return "";
			}
		}
			
		private string GetDataspaceName(String name) {
			// Text before the first dot, or empty when there is none: ds.T gives ds.
			int p = name.IndexOf('.');
			if (p >= 0) {
				return name.Substring(0, p);
			} else {
				return "";
			}
		}
			
		private string GetTableName(String name) {
			// Text after the first dot, or the whole name: ds.T gives T, and ds.T.c gives T.c.
			int p = name.IndexOf('.');
			if (p >= 0) {
				return name.Substring(p + 1);
			} else {
				return name;
			}
		}
			
		private string GetColumnName(String name) {
			// Text after the second dot, else after the first, else the whole name: ds.T.c and T.c
			// both give c.
			int p = name.IndexOf('.');
			if (p >= 0) {
				int p2 = name.IndexOf('.', p + 1);
				if (p2 >= 0) {
					return name.Substring(p2 + 1);
				} else {
					return name.Substring(p + 1);
				}
			} else {
				return name;
			}
		}

		private string TranslateTableName(String name) {
			// Splits at the first dot into dataspace and table and asks the query's instance for
			// the name to write; a name without a dot throws TableNameSyntaxError.
			int p = name.IndexOf('.');
			if (p < 0) {
				throw new DataManagerException("TableNameSyntaxError", name);
			}
			string dataspaceName = name.Substring(0, p);
			string tableName = name.Substring(p + 1);
			String ret = query.Instance.TranslateTableName(dataspaceName, tableName);
			return ret;
		}
			


		// Private Classes

		private class Item
		{
			/// <summary>
			/// Base of all parse tree nodes; it carries only the ItemType tag that each subclass
			/// constructor sets.
			/// </summary>
			protected ItemType itemType;

			public ItemType ItemType
			{
				get { return itemType; }
			}
		}


		/// <summary>
		/// One SELECT with its clause lists, each an ArrayList filled in parse order and read by
		/// BuildSql in that order; union statements form a singly linked chain through unionStmt.
		/// </summary>
		private class Stmt : Item
		{
			private bool isUnion;
			private bool isUnionAll;
			private bool isDistinct;
			private Stmt unionStmt;
			private ArrayList selectItems = new ArrayList();
			private ArrayList fromItems = new ArrayList();
			private ArrayList whereItems = new ArrayList();
			private ArrayList groupItems = new ArrayList();
			private ArrayList havingItems = new ArrayList();
			private ArrayList orderItems = new ArrayList();

			public Stmt(){
				this.itemType = ItemType.Statement;
			}

			public bool IsUnion {
				get { return isUnion; }
				set { isUnion = value; }
			}

			public bool IsUnionAll {
				get { return isUnionAll; }
				set { isUnionAll = value; }
			}

			public bool IsDistinct {
				get { return isDistinct; }
				set { isDistinct = value; }
			}

			public ArrayList SelectItems {
				get { return this.selectItems; }
			}

			public ArrayList FromItems {
				get { return this.fromItems; }
			}

			public ArrayList WhereItems {
				get { return this.whereItems; }
			}

			public ArrayList GroupItems {
				get { return this.groupItems; }
			}

			public ArrayList HavingItems {
				get { return this.havingItems; }
			}

			public ArrayList OrderItems {
				get { return this.orderItems; }
			}

			public Stmt UnionStmt {
				get { return this.unionStmt; }
			}
			
			public void AddSelectItem(SelectItem item) {
				this.selectItems.Add(item);
			}

			public void AddFromItem(FromItem item) {
				this.fromItems.Add(item);
			}

			public void AddWhereItem(CondItem item) {
				this.whereItems.Add(item);
			}

			public void AddGroupItem(GroupItem item) {
				this.groupItems.Add(item);
			}

			public void AddHavingItem(HavingItem item) {
				this.havingItems.Add(item);
			}

			public void AddOrderItem(OrderItem item) {
				this.orderItems.Add(item);
			}

			public void AddUnionStmt(Stmt stmt) {
				// Appending walks to the end of the chain, so three SELECTs joined by UNION link
				// root to second to third.
				if (this.unionStmt != null) {
					this.unionStmt.AddUnionStmt(stmt);
				} else {
					this.unionStmt = stmt;
				}
			}
		}

		/// <summary>
		/// A select list entry: token is a column, value, function name or bracket; left holds the
		/// next token of an expression chain or the first IFNULL argument, and right holds the
		/// second. alias starts empty, and BuildSql tests its Length.
		/// </summary>
		private class SelectItem : Item
		{
			private String token;
			private String alias;
			private SelectItem left;
			private SelectItem right;

			public SelectItem(String token){
				this.itemType = ItemType.SelectItem;
				this.token = token;
				this.alias = "";
				this.left = null;
				this.right = null;
			}

			public string Token{
				get{ return token; }
			}
			
			public string Alias{
				get{ return alias; }
				set{ alias = value; }
			}
			
			public SelectItem Left{
				get{ return left; }
				set{ left = value; }
			}
			
			public SelectItem Right{
				get{ return right; }
				set{ right = value; }
			}
		}
			

		/// <summary>
		/// One FROM entry with an optional joined table. rightTable, rightTableAlias and joinType
		/// start empty, and BuildSql and ExpandWildcards test their Length to tell whether a join
		/// is present; joinType is set to LEFT OUTER or INNER.
		/// </summary>
		private class FromItem : Item
		{
			private String leftTable;
			private String rightTable;
			private String leftTableAlias;
			private String rightTableAlias;
			private String joinType;
			private ArrayList onItems;

			public FromItem(String leftTable, String leftTableAlias){
				this.itemType = ItemType.FromItem;
				this.leftTable = leftTable;
				this.leftTableAlias = leftTableAlias;
				this.rightTable = "";
			    this.rightTableAlias = "";
				this.joinType = "";
				this.onItems = new ArrayList();
			}

			public string LeftTable{
				get{ return leftTable; }
				set{ leftTable = value; }
			}
			
			public string LeftTableAlias{
				get{ return leftTableAlias; }
				set{ leftTableAlias = value; }
			}
			
			public string RightTable{
				get{ return rightTable; }
				set{ rightTable = value; }
			}

			public string RightTableAlias{
				get{ return rightTableAlias; }
				set{ rightTableAlias = value; }
			}

			public string JoinType{
				get{ return joinType; }
				set{ joinType = value; }
			}

			public ArrayList OnItems {
				get { return this.onItems; }
			}
			
			public void AddOnItem(CondItem item) {
				this.onItems.Add(item);
			}
		}

		/// <summary>
		/// Holds one GROUP BY token exactly as parsed.
		/// </summary>
		private class GroupItem : Item
		{
			private String token;

			public GroupItem(String token){
				this.itemType = ItemType.GroupItem;
				this.token = token;
			}

			public string Token{
				get{ return token; }
			}
		}
			

		/// <summary>
		/// Holds one HAVING token; BuildSql joins them with spaces.
		/// </summary>
		private class HavingItem : Item
		{
			private String token;

			public HavingItem(String token){
				this.itemType = ItemType.HavingItem;
				this.token = token;
			}

			public string Token{
				get{ return token; }
			}
		}
			

		/// <summary>
		/// Holds one ORDER BY column, or an ASC or DESC that belongs to the column before it.
		/// </summary>
		private class OrderItem : Item
		{
			private String token;

			public OrderItem(String token){
				this.itemType = ItemType.OrderItem;
				this.token = token;
			}

			public string Token{
				get{ return token; }
			}
		}
			

		/// <summary>
		/// A WHERE or ON entry: the constructor used sets either token or subStmt, and left and
		/// right hold the IFNULL arguments.
		/// </summary>
		private class CondItem : Item
		{
			private String token;
			private Stmt subStmt;
			private CondItem left;
			private CondItem right;

			public CondItem(String token){
				this.itemType = ItemType.CondItem;
				this.token = token;
				this.left = null;
				this.right = null;
			}

			public CondItem(Stmt subStmt){
				this.itemType = ItemType.CondItem;
				this.subStmt = subStmt;
				this.left = null;
				this.right = null;
			}

			public string Token{
				get{ return token; }
			}
			
			public Stmt SubStmt{
				get{ return subStmt; }
			}
			
			public CondItem Left{
				get{ return left; }
				set{ left = value; }
			}

			public CondItem Right{
				get{ return right; }
				set{ right = value; }
			}
		}
	}
}
