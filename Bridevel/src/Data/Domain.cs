/*
 * Describes one domain, a named, reusable column type with its size, precision, scale, default,
 * range and documentation values. It also holds the static conversions between the program's
 * DataType, its upper-case text names, CLR types and the System.Data, OleDb, Oracle and SQL Server
 * type enums. Every instance value is fixed by the constructor and exposed only through getters.
 * GetEnumList reads enumerations through the owning Instance, so it needs that instance attached.
 * The type converters chain: ToDbType turns a DataType into a DbType, which ToOleDbType,
 * ToOracleType or ToSqlDbType then turn into a provider-specific type.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;

using Oracle.ManagedDataAccess.Client;

namespace Bridevel.Data
{
	/// <summary>
	/// EditorBrowsable(Never) hides the class from IntelliSense in consuming projects; it stays
	/// public and fully usable from code.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class Domain
	{
		/// <summary>
		/// Owning instance; GetEnumList dereferences it, so it must be non-null before that call.
		/// </summary>
		Instance		instance;
		string			domainName;
		DataType		dataType;
		/// <summary>
		/// Stored as given; nothing here ties maxLength, precision or scale to dataType, so any
		/// combination is kept as passed.
		/// </summary>
		int				maxLength;
		int				numericPrecision;
		int				numericScale;
		string			defaultValue;
		/// <summary>
		/// The range bounds and the range list are kept as raw strings; this class never parses or
		/// compares them.
		/// </summary>
		string			rangeLow;
		string			rangeHigh;
		string			rangeList;
		/// <summary>
		/// An independent flag: nothing in this class checks it against dataType being Enumerated
		/// or against what GetEnumList returns.
		/// </summary>
		Boolean			isEnum;
		string			documentation;

		/// <summary>
		/// Copies each argument into its field with no validation; null strings and any int values,
		/// including negatives, are accepted.
		/// </summary>
		public	Domain(Instance instance, string domainName, DataType dataType, int maxLength, int numericPrecision, int numericScale, string defaultValue,string rangeLow,string rangeHigh,string rangeList,Boolean isEnum,string documentation)
		{
			this.instance		= instance;
			this.domainName		= domainName;
			this.dataType		= dataType;
			this.maxLength		= maxLength;
			this.numericPrecision= numericPrecision;
			this.numericScale	= numericScale;
			this.defaultValue	= defaultValue;
			this.rangeLow		= rangeLow;
			this.rangeHigh		= rangeHigh;
			this.rangeList		= rangeList;
			this.isEnum			= isEnum;
			this.documentation	= documentation;
		}

		/// <summary>
		/// Read-only accessors; with no setters, a Domain cannot change after construction, so a
		/// changed definition means building a new Domain.
		/// </summary>
		public string		Name  			{get {return domainName;}}
		public DataType		DataType		{get {return dataType;}}
		public int			MaxLength		{get {return maxLength;}}
		public int			NumericPrecision{get {return numericPrecision;}}
		public int			NumericScale	{get {return numericScale;}}
		public string		DefaultValue	{get {return defaultValue;}}
		public string		RangeLow		{get {return rangeLow;}}
		public string		RangeHigh		{get {return rangeHigh;}}
		public string		RangeList		{get {return rangeList;}}
		public Boolean		IsEnum			{get {return isEnum;}}
		public string		Documentation	{get {return documentation;}}
		public Instance		Instance		{get {return instance;}}
		
		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public string[] GetEnumList()
		{
			// Collects the SymbolicName of every enumeration in the owning instance whose
			// DomainName equals this domain's name, in the order the instance's enumeration
			// collection yields them. With no match it returns a zero-length array, not null.
			StringCollection	enumerationList;
			string[]			enumerationNames;

			enumerationList = new StringCollection();

			foreach (Bridevel.Data.Enumeration enumeration in instance.Enumerations)
			{
				// Ordinal, case-sensitive match: an enumeration stored under domain "status" is
				// not returned for a domain named "STATUS".
				if (enumeration.DomainName == this.Name)
				{
					enumerationList.Add(enumeration.SymbolicName);
				}
			}

			// Sizing the array from the collected count and copying at offset 0 gives an array
			// exactly as long as the matches; three matches give a length-3 array.
			enumerationNames = new string[enumerationList.Count];
			enumerationList.CopyTo(enumerationNames,0);

			return enumerationNames;
		}

		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public static DataType ToDataType(string dataTypeName)
		{
			// Maps a type name to DataType by case-insensitive comparison using the current
			// culture, so "integer" and "Integer" both give Integer. Each test is a whole-string
			// match, so the order of the DATETIME, DATE and TIME tests does not change the result.
			if (string.Compare(dataTypeName,"CHARACTER",true) == 0)
			{
				return DataType.Character;
			}

			if (string.Compare(dataTypeName,"DECIMAL",true) == 0)
			{
				return DataType.Decimal;
			}

			if (string.Compare(dataTypeName,"BOOLEAN",true) == 0)
			{
				return DataType.Boolean;
			}

			if (string.Compare(dataTypeName,"DATETIME",true) == 0)
			{
				return DataType.Datetime;
			}

			if (string.Compare(dataTypeName,"DATE",true) == 0)
			{
				return DataType.Date;
			}

			if (string.Compare(dataTypeName,"TIME",true) == 0)
			{
				return DataType.Time;
			}

			if (string.Compare(dataTypeName,"INTEGER",true) == 0)
			{
				return DataType.Integer;
			}

			if (string.Compare(dataTypeName,"SMALLINTEGER",true) == 0)
			{
				return DataType.Smallint;
			}

			if (string.Compare(dataTypeName,"BIGINTEGER",true) == 0)
			{
				return DataType.Bigint;
			}

			if (string.Compare(dataTypeName,"TEXT",true) == 0)
			{
				return DataType.Text;
			}

			if (string.Compare(dataTypeName,"BINARY",true) == 0)
			{
				return DataType.Binary;
			}

			if (string.Compare(dataTypeName,"ENUM",true) == 0)
			{
				return DataType.Enumerated;
			}
			// Anything unmatched, including null, ends here; for example "FLOAT" gives Character,
			// so callers that must detect an unknown name have to check the text themselves.
			return DataType.Character; //default
		}

		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public static string FromDataType(DataType dataType)
		{
			// Inverse of ToDataType for its twelve names: each named DataType returns the exact
			// upper-case text ToDataType accepts, so FromDataType(ToDataType("bigInteger")) gives
			// "BIGINTEGER". The integer names are SMALLINTEGER and BIGINTEGER, not the enum
			// spellings Smallint and Bigint.
			switch (dataType)
			{
			case DataType.Character:	return "CHARACTER";
			case DataType.Decimal:		return "DECIMAL";
			case DataType.Boolean:		return "BOOLEAN";
			case DataType.Datetime:		return "DATETIME";
			case DataType.Date:			return "DATE";
			case DataType.Time:			return "TIME";
			case DataType.Integer:		return "INTEGER";
			case DataType.Smallint:		return "SMALLINTEGER";
			case DataType.Bigint:		return "BIGINTEGER";
			case DataType.Text:			return "TEXT";
			case DataType.Binary:		return "BINARY";
			case DataType.Enumerated:	return "ENUM";
			// A DataType value outside the twelve cases, such as an integer cast to the enum,
			// returns string.Empty rather than throwing; ToDataType would read that back as
			// Character.
			default:					return string.Empty;
			}
		}

		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public static Type ToType(DataType dataType)
		{
			// Chooses the CLR type that holds values of a DataType: Boolean is carried as int, and
			// Datetime, Date and Time all share DateTime, so the CLR type alone cannot tell those
			// three apart.
			switch (dataType)
			{
				case DataType.Character:	return typeof(string);
				case DataType.Decimal:		return typeof(decimal);
				case DataType.Boolean:		return typeof(int);
				case DataType.Datetime:		return typeof(DateTime);
				case DataType.Date:			return typeof(DateTime);
				case DataType.Time:			return typeof(DateTime);
				case DataType.Bigint:		return typeof(long);
				case DataType.Integer:		return typeof(int);
				case DataType.Smallint:		return typeof(short);
				case DataType.Text:			return typeof(string);
				case DataType.Binary:		return typeof(byte[]);
				case DataType.Enumerated:	return typeof(string);
				// An unlisted DataType value yields object.
				default:					return typeof(object); 
			}
		}
		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public static System.Data.DbType ToDbType(DataType dataType)
		{
			// First step of the provider chain; its result feeds ToOleDbType, ToOracleType or
			// ToSqlDbType. Boolean goes to Int32, in line with ToType's int, and Datetime, Date
			// and Time all go to DbType.Date.
			switch (dataType)
			{
				case DataType.Character:	return System.Data.DbType.String;
				case DataType.Decimal:		return System.Data.DbType.Decimal;
				case DataType.Boolean:		return System.Data.DbType.Int32;
				case DataType.Datetime:		return System.Data.DbType.Date;
				case DataType.Date:			return System.Data.DbType.Date;
				case DataType.Time:			return System.Data.DbType.Date;
				case DataType.Bigint:		return System.Data.DbType.Int64;
				case DataType.Integer:		return System.Data.DbType.Int32;
				case DataType.Smallint:		return System.Data.DbType.Int16;
				case DataType.Text:			return System.Data.DbType.String;
				case DataType.Binary:		return System.Data.DbType.Binary;
				case DataType.Enumerated:	return System.Data.DbType.String;
				// Unlisted values fall back to String, unlike ToType, which falls back to object.
				default:					return System.Data.DbType.String; 
			}
		}

		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public static System.Data.OleDb.OleDbType ToOleDbType(System.Data.DbType dbType)
		{
			// Starts at VarChar, so any DbType without a case, such as Guid, AnsiString or Object,
			// returns VarChar. Date, DateTime and Time all become DBTimeStamp, SByte becomes Char,
			// and the unsigned types keep unsigned OleDb counterparts.
			System.Data.OleDb.OleDbType		oleDbType = System.Data.OleDb.OleDbType.VarChar;

			switch (dbType)
			{
				case System.Data.DbType.Binary:		oleDbType = System.Data.OleDb.OleDbType.Binary;		break;
				case System.Data.DbType.Boolean:	oleDbType = System.Data.OleDb.OleDbType.Boolean;	break;
				case System.Data.DbType.Byte:		oleDbType = System.Data.OleDb.OleDbType.TinyInt;	break;
				case System.Data.DbType.Currency:	oleDbType = System.Data.OleDb.OleDbType.Currency;	break;
				case System.Data.DbType.Date:		oleDbType = System.Data.OleDb.OleDbType.DBTimeStamp;break;
				case System.Data.DbType.DateTime:	oleDbType = System.Data.OleDb.OleDbType.DBTimeStamp;break;
				case System.Data.DbType.Decimal:	oleDbType = System.Data.OleDb.OleDbType.Decimal;	break;
				case System.Data.DbType.Double:		oleDbType = System.Data.OleDb.OleDbType.Double;		break;
				case System.Data.DbType.Int16:		oleDbType = System.Data.OleDb.OleDbType.SmallInt;	break;
				case System.Data.DbType.Int32:		oleDbType = System.Data.OleDb.OleDbType.Integer;	break;
				case System.Data.DbType.Int64:		oleDbType = System.Data.OleDb.OleDbType.BigInt;		break;
				case System.Data.DbType.SByte:		oleDbType = System.Data.OleDb.OleDbType.Char;		break;
				case System.Data.DbType.Single:		oleDbType = System.Data.OleDb.OleDbType.Single;		break;
				case System.Data.DbType.String:		oleDbType = System.Data.OleDb.OleDbType.VarChar;	break;
				case System.Data.DbType.Time:		oleDbType = System.Data.OleDb.OleDbType.DBTimeStamp;break;
				case System.Data.DbType.UInt16:		oleDbType = System.Data.OleDb.OleDbType.UnsignedSmallInt;break;
				case System.Data.DbType.UInt32:		oleDbType = System.Data.OleDb.OleDbType.UnsignedInt;break;
				case System.Data.DbType.UInt64:		oleDbType = System.Data.OleDb.OleDbType.UnsignedBigInt;break;
			}

			return oleDbType;
		}
		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public static Oracle.ManagedDataAccess.Client.OracleDbType ToOracleType(System.Data.DbType dbType)
		{
			// Starts at Varchar2, the result for any DbType without a case. Unsigned DbTypes map
			// to the signed Oracle type of the same width (UInt32 to Int32), Single widens to
			// Double, Currency becomes Decimal, Binary becomes Blob and Boolean becomes Int32, in
			// line with ToDbType's Int32 for Boolean.
			Oracle.ManagedDataAccess.Client.OracleDbType		oracleType = Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2;

			switch (dbType)
			{
				case System.Data.DbType.Binary:		oracleType = Oracle.ManagedDataAccess.Client.OracleDbType.Blob;			break;
				case System.Data.DbType.Boolean:	oracleType = Oracle.ManagedDataAccess.Client.OracleDbType.Int32;		break;
				case System.Data.DbType.Byte:		oracleType = Oracle.ManagedDataAccess.Client.OracleDbType.Byte;			break;
				case System.Data.DbType.Currency:	oracleType = Oracle.ManagedDataAccess.Client.OracleDbType.Decimal;		break;
				case System.Data.DbType.Date:		oracleType = Oracle.ManagedDataAccess.Client.OracleDbType.Date;			break;
				case System.Data.DbType.DateTime:	oracleType = Oracle.ManagedDataAccess.Client.OracleDbType.Date;			break;
				case System.Data.DbType.Decimal:	oracleType = Oracle.ManagedDataAccess.Client.OracleDbType.Decimal;		break;
				case System.Data.DbType.Double:		oracleType = Oracle.ManagedDataAccess.Client.OracleDbType.Double;		break;
				case System.Data.DbType.Int16:		oracleType = Oracle.ManagedDataAccess.Client.OracleDbType.Int16;		break;
				case System.Data.DbType.Int32:		oracleType = Oracle.ManagedDataAccess.Client.OracleDbType.Int32;		break;
				case System.Data.DbType.Int64:		oracleType = Oracle.ManagedDataAccess.Client.OracleDbType.Int64;		break;
				case System.Data.DbType.SByte:		oracleType = Oracle.ManagedDataAccess.Client.OracleDbType.Byte;			break;
				case System.Data.DbType.Single:		oracleType = Oracle.ManagedDataAccess.Client.OracleDbType.Double;		break;
				case System.Data.DbType.String:		oracleType = Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2;		break;
				case System.Data.DbType.Time:		oracleType = Oracle.ManagedDataAccess.Client.OracleDbType.Date;			break;
				case System.Data.DbType.UInt16:		oracleType = Oracle.ManagedDataAccess.Client.OracleDbType.Int16;		break;
				case System.Data.DbType.UInt32:		oracleType = Oracle.ManagedDataAccess.Client.OracleDbType.Int32;		break;
				case System.Data.DbType.UInt64:		oracleType = Oracle.ManagedDataAccess.Client.OracleDbType.Int64;		break;
			}

			return oracleType;
		}

		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public static System.Data.SqlDbType ToSqlDbType(System.Data.DbType dbType)
		{
			// Starts at Text, which any DbType without a case returns, while DbType.String itself
			// maps to VarChar. Unsigned types map to the signed SQL type of the same width, Single
			// to Real, Double to Float and Currency to Money.
			System.Data.SqlDbType		sqlDbType = System.Data.SqlDbType.Text;

			switch (dbType)
			{
				case System.Data.DbType.Binary:		sqlDbType = System.Data.SqlDbType.VarBinary;	break;
				case System.Data.DbType.Boolean:	sqlDbType = System.Data.SqlDbType.Bit;			break;
				case System.Data.DbType.Byte:		sqlDbType = System.Data.SqlDbType.TinyInt;		break;
				case System.Data.DbType.Currency:	sqlDbType = System.Data.SqlDbType.Money;		break;
				case System.Data.DbType.Date:		sqlDbType = System.Data.SqlDbType.DateTime;		break;
				case System.Data.DbType.DateTime:	sqlDbType = System.Data.SqlDbType.DateTime;		break;
				case System.Data.DbType.Decimal:	sqlDbType = System.Data.SqlDbType.Decimal;		break;
				case System.Data.DbType.Double:		sqlDbType = System.Data.SqlDbType.Float;		break;
				case System.Data.DbType.Int16:		sqlDbType = System.Data.SqlDbType.SmallInt;		break;
				case System.Data.DbType.Int32:		sqlDbType = System.Data.SqlDbType.Int;			break;
				case System.Data.DbType.Int64:		sqlDbType = System.Data.SqlDbType.BigInt;		break;
				case System.Data.DbType.SByte:		sqlDbType = System.Data.SqlDbType.TinyInt;		break;
				case System.Data.DbType.Single:		sqlDbType = System.Data.SqlDbType.Real;			break;
				case System.Data.DbType.String:		sqlDbType = System.Data.SqlDbType.VarChar;		break;
				case System.Data.DbType.Time:		sqlDbType = System.Data.SqlDbType.DateTime;		break;
				case System.Data.DbType.UInt16:		sqlDbType = System.Data.SqlDbType.SmallInt;		break;
				case System.Data.DbType.UInt32:		sqlDbType = System.Data.SqlDbType.Int;			break;
				case System.Data.DbType.UInt64:		sqlDbType = System.Data.SqlDbType.BigInt;		break;
			}

			return sqlDbType;
		}

		//= = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
		public static bool IsRecordMetaData(string columnName)
		{
			// True only for these six names, compared ordinally and case-sensitively, so
			// "record_user", a name with surrounding spaces, or null all return false.
			if (columnName == "RECORD_IDENTITY" || columnName == "RECORD_CREATED" || columnName == "RECORD_MODIFIED" || columnName == "RECORD_USER"  || columnName == "RECORD_VERSION" || columnName == "RECORD_MODIFY_USER")
			{
				return true;
			}
			return false;
		}

	}
}
