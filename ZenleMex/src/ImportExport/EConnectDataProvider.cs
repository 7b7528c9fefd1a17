/*
 * Reads and writes a SQL Server accounting database through one SqlConnection that the class owns.
 * Each method opens that connection on first use if it is not already open, and it stays open
 * until Dispose. Lookup methods run parameterized queries and turn rows into status values,
 * voucher numbers, purchase order objects or DataTables for pick lists. FindPOByNumber reads the
 * order's lines and header, then merges receipt totals from GetReceiptPOItems into the lines.
 * AttachDocument runs three private steps in order: find the payables key for a document number,
 * store the file and its metadata under a new GUID, then link that GUID to the key.
 */
using System;
using Connector.Interfaces;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace ZenleMex.ImportExport
{
	public class EConnectDataProvider : IeConnectDataProvider, IDisposable
	{
		/// <summary>
		/// Every method shares this connection, and each command and reader is disposed before the
		/// next one runs. Without that, a second ExecuteReader would fail while a reader is still
		/// open, unless the connection string enables multiple active result sets.
		/// </summary>
		private readonly SqlConnection _connection;
		private readonly string _connectionString;

		/// <summary>
		/// Only creates the connection; it is opened lazily by the first query.
		/// </summary>
		public EConnectDataProvider(string connectionString)
		{
			_connection = new SqlConnection(connectionString);
			_connectionString = connectionString;
		}

		/// <summary>
		/// Builds a Windows-authentication connection string; a null server or database is passed
		/// to the builder as an empty string.
		/// </summary>
		public EConnectDataProvider(string server, string database)
		{
			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder()
			{
				DataSource = server ?? "",
				InitialCatalog = database ?? "",
				IntegratedSecurity = true,
				PersistSecurityInfo = true,
				PacketSize = 4096
			};

			_connectionString = builder.ToString();
			_connection = new SqlConnection(_connectionString);
		}

		/// <summary>
		/// Closes and releases the connection that all the query methods share.
		/// </summary>
		public void Dispose()
		{
			_connection.Dispose();
		}
		
		
		/// <summary>
		/// Returns the trimmed VCHNUMWK of the first PM10000 row with the same document number
		/// whose vendor, number, date and amount all match, or null if none does. Vendor and number
		/// are compared without regard to case. The stored DOCDATE is formatted with dateFormat and
		/// compared as text, so with "yyyyMMdd" the incoming DOCDATE must use exactly that shape.
		/// PRCHAMNT must be exactly equal as a decimal.
		/// </summary>
		public string CheckInvoiceDuplication(GP_PMTransactionInsert pmTransaction, string dateFormat)
		{
			if (!_connection.State.HasFlag(ConnectionState.Open))
				_connection.Open();

			using (var command = _connection.CreateCommand())
			{
				command.CommandType = CommandType.Text;
				command.CommandText = "" +
					"select VCHNUMWK, VENDORID, DOCNUMBR, DOCDATE, PRCHAMNT from PM10000 where DOCNUMBR = @id";

				// A null document number is sent as DBNull, and "= NULL" matches no rows under
				// default ANSI_NULLS, so the method then returns null.
				command.Parameters.Add(new SqlParameter("@id", SqlDbType.VarChar)).Value = (pmTransaction.DOCNUMBR == null ? (object) DBNull.Value : pmTransaction.DOCNUMBR);

				using (var r = command.ExecuteReader())
				{
					while (r.Read())
					{
						var vchnumwk = r.GetString(r.GetOrdinal("VCHNUMWK"))?.Trim();
						var vendorid = r.GetString(r.GetOrdinal("VENDORID"))?.Trim();
						var docnumbr = r.GetString(r.GetOrdinal("DOCNUMBR"))?.Trim();
						var docdate = r.GetDateTime(r.GetOrdinal("DOCDATE"));
						var prchamnt = r.GetDecimal(r.GetOrdinal("PRCHAMNT"));

						// The incoming vendor is trimmed, and a null vendor is treated as empty,
						// so that it lines up with the trimmed column value.
						if (String.Compare((pmTransaction.VENDORID?.Trim() ?? ""), vendorid, true) == 0 &&
							String.Compare(pmTransaction.DOCNUMBR, docnumbr, true) == 0 &&
							String.Compare(pmTransaction.DOCDATE, docdate.ToString(dateFormat), true) == 0 &&
							pmTransaction.PRCHAMNT == prchamnt
						)
						{
							return vchnumwk;
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Returns NotFound when no PM00200 row has this vendor id. Otherwise it returns Found when
		/// VENDSTTS is 1 or 3, which the query maps to 1, and NotActive for any other status.
		/// </summary>
		public CheckStatus CheckVendorExists(string vendor)
		{
			if (!_connection.State.HasFlag(ConnectionState.Open))
				_connection.Open();

			using (var command = _connection.CreateCommand())
			{
				command.CommandType = CommandType.Text;
				command.CommandText = "" +
					@"
					select VENDORID as ID, case when [VENDSTTS] in (1, 3) then 1 else 0 end as IsActive 
					  from PM00200 
					 where VENDORID = @id
				";

                command.Parameters.Add(new SqlParameter("@id", SqlDbType.VarChar)).Value = (vendor == null ? (object)DBNull.Value : vendor);

				using (var r = command.ExecuteReader())
				{
					if (r.Read())
					{
						// Only the first matching row is read; column 1 is the computed IsActive
						// flag.
						return r.GetInt32(1) > 0 ? CheckStatus.Found : CheckStatus.NotActive;
					}
				}
			}
			
			return CheckStatus.NotFound;
		}


        /// <summary>
        /// Indexed by status code minus one; see BuildStatus.
        /// </summary>
        private static string[] POStatuses = { "New", "Released", "Change Order", "Received", "Closed", "Cancelled" };

		/// <summary>
		/// Returns null when POP10110 has no lines for the PO. It throws when lines exist but the
		/// POP10100 header row does not. Header amounts come from POP10100, with RemainingTotal
		/// taken from REMSUBTO, and the line rows are ordered by LineNumber.
		/// </summary>
		public GPPOInfo FindPOByNumber(string poNumber)
		{
			if (!_connection.State.HasFlag(ConnectionState.Open))
				_connection.Open();

			List<GPPOLineItem> lineItems = new List<GPPOLineItem>();

			string vendorId;
			decimal subTotal, tax, freight, total;
			DateTime poDate;
			short poStatus; // 1-New, 2-Released, 3-Change Order, 4-Received, 5-Closed, 6-Cancelled

			using (var command = _connection.CreateCommand())
			{
				command.CommandType = CommandType.Text;
				command.CommandText = "" +
				@"
select
		ORD as LineId,
		LineNumber,
		isnull(ITEMNMBR, '') as ItemId,
		isnull(VNDITDSC, '') as ItemDescription,
		QTYORDER as ItemOrdered,
		QTYCANCE as ItemCanceled,
		QTYORDER - QTYCANCE as ItemRemain,
		UNITCOST as ItemPrice, 
		gl.ACTNUMST as GLAcccount,
		NONINVEN as NonInvetory,
		VNDITNUM
	from POP10110
		left outer join GL00105 gl on gl.ACTINDX = INVINDX
	where PONUMBER = @poNumber
	order by LineNumber asc";

				command.Parameters.Add(new SqlParameter("@poNumber", SqlDbType.VarChar)).Value = (poNumber == null ? (object)DBNull.Value : poNumber);

				using (var r = command.ExecuteReader())
				{
					// The first Read decides between an empty result, which returns null, and a
					// do/while that consumes the row already read and then the rest.
					if (r.Read())
					{
						do
						{
							// ItemTotal starts as remaining quantity times price. For example,
							// ordered 10, canceled 2 and price 5 give remain 8 and total 40.
							// ItemGLCode is null when the left join finds no GL account.
							lineItems.Add(new GPPOLineItem()
							{
								LineId = r.GetInt32(0),
								LineNo = r.GetInt16(1),
								ItemId = r.GetString(2)?.Trim(),
								ItemDescription = r.GetString(3),
								ItemOrdered = (decimal)r.GetSqlDecimal(4),
								ItemCanceled = (decimal)r.GetSqlDecimal(5),
								ItemRemain = (decimal)r.GetSqlDecimal(6),
								ItemPrice = (decimal)r.GetSqlDecimal(7),
								ItemTotal = (decimal)r.GetSqlDecimal(6) * (decimal)r.GetSqlDecimal(7),
								ItemGLCode = r.IsDBNull(8) ? null : r.GetString(8),
								ItemIsNonInv = r.GetInt16(9) > 0,
								VendorItemNum = r.IsDBNull(10) ? null : r.GetString(10)
							});
						}

						while (r.Read());
					}
					else
						return null;
				}
			}

			using (var command = _connection.CreateCommand())
			{
				command.CommandType = CommandType.Text;
				command.CommandText = "" +
				@"
select
	PONUMBER,
	VENDORID,
	SUBTOTAL,
	TAXAMNT,
	FRTAMNT,
	DOCDATE,
    REMSUBTO,
    POSTATUS
from POP10100 
where PONUMBER = @poNUMBER";

				command.Parameters.Add(new SqlParameter("@poNumber", SqlDbType.VarChar)).Value = (poNumber == null ? (object)DBNull.Value : poNumber);

				using (var r = command.ExecuteReader())
				{
					if (r.Read())
					{
						// Columns are read by position and follow the select list; column 0 is
						// skipped.
						vendorId = r.GetString(1);
						subTotal = (decimal)r.GetSqlDecimal(2);
						tax = (decimal)r.GetSqlDecimal(3);
						freight = (decimal)r.GetSqlDecimal(4);
						poDate = r.GetDateTime(5);
						total = (decimal)r.GetSqlDecimal(6);
						poStatus = r.GetInt16(7);
					}
					else throw new Exception("PO Header not found");
				}
			}

			// A receipt row updates a line only when both the trimmed item id and the line id
			// match. Each match copies the shipped and invoiced totals, subtracts the invoiced
			// quantity from the remainder and recomputes the total. For example, remain 8,
			// invoiced 3 and price 5 give remain 5 and total 25. Lines with no receipt keep zero
			// shipped and invoiced.
			var receiptPOItems = GetReceiptPOItems(poNumber);

			foreach (var p in receiptPOItems)
			{
				foreach (var li in lineItems)
				{
					if (li.ItemId == p.ItemId && li.LineId == p.LineId)
					{
						li.ItemShipped = p.ItemShipped;
						li.ItemInvoiced = p.ItemInvoiced;
						li.ItemRemain -= p.ItemInvoiced;
						li.ItemTotal = li.ItemRemain * li.ItemPrice;
					}
				}
			}

			return new GPPOInfo()
			{
				PONumber = poNumber,
				VendorID = vendorId,
				PODate = poDate,
				SubTotal = subTotal,
				Tax = tax,
				Freight = freight,
				RemainingTotal = total,
				Status = BuildStatus(poStatus),
				LineItems = lineItems
			};
		}

		/// <summary>
		/// Maps the numeric status to its name. For example, 2 gives POStatuses[1], which is
		/// "Released", while 0, negative values or 7 give an empty string.
		/// </summary>
		private string BuildStatus(short poStatus)
        {
			if (poStatus > 0 && poStatus <= POStatuses.Length)
                return POStatuses[poStatus - 1];
			else
                return String.Empty;
        }

		/// <summary>
		/// Returns one entry per item and PO line pair, summing shipped and invoiced quantities
		/// over receipt rows with Status 1. The list is empty, never null, when there are no such
		/// rows. Opens the connection itself, so it also works when called directly.
		/// </summary>
		public List<GPPOLineItem> GetReceiptPOItems(string poNumber)
		{
			List<GPPOLineItem> result = new List<GPPOLineItem>();

			if (!_connection.State.HasFlag(ConnectionState.Open))
                _connection.Open();

			using (var command = _connection.CreateCommand())
			{
				command.CommandType = CommandType.Text;
				// ShippementDoc is the same for every returned row. It is the smallest receipt
				// number among this PO's Status 1 rows whose shipped quantity exceeds the matched
				// quantity, or '' when there is none.
				command.CommandText = "" +
				@"
select 
		ITEMNMBR as ItemId,
		POLNENUM as LineId,
		sum(QTYSHPPD) as ItemShipped,
		sum(QTYINVCD) as ItemInvoiced,
		isnull((select min(POPRCTNM) from POP10500 where PONUMBER = @poNumber and [Status] = 1 and QTYSHPPD > QTYMATCH), '')
			as ShippementDoc
	from POP10500
	where PONUMBER = @poNumber
		and [Status] = 1
	group by ITEMNMBR, POLNENUM
";
				command.Parameters.Add(new SqlParameter("@poNumber", SqlDbType.VarChar)).Value = (poNumber == null ? (object)DBNull.Value : poNumber);

				using (var r = command.ExecuteReader())
				{
					if (r.Read())
					{
						do
						{
							result.Add(new GPPOLineItem()
							{
								ItemId = r.GetString(0)?.Trim(),
								LineId = r.GetInt32(1),
								ItemShipped = (decimal)r.GetSqlDecimal(2),
								ItemInvoiced = (decimal)r.GetSqlDecimal(3),
								ShippementDoc = r.GetString(4)
							});
						}
						while(r.Read());
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Joins GL00105 to GL00100 on all five account segments. It returns Found when ACTIVE is
		/// greater than zero, NotActive otherwise, and NotFound when no row has this account
		/// string.
		/// </summary>
		public CheckStatus CheckGLCodeExists(string glcode)
		{
			if (!_connection.State.HasFlag(ConnectionState.Open))
				_connection.Open();

			using (var command = _connection.CreateCommand())
			{
				command.CommandType = CommandType.Text;
				command.CommandText = "" +
					@"
					select a.ACTNUMST as ID, d.ACTIVE as IsActive
					  from GL00105 a 
					 inner join GL00100 d on a.ACTNUMBR_1 = d.ACTNUMBR_1 and a.ACTNUMBR_2 = d.ACTNUMBR_2 and a.ACTNUMBR_3 = d.ACTNUMBR_3 and a.ACTNUMBR_4 = d.ACTNUMBR_4 and a.ACTNUMBR_5 = d.ACTNUMBR_5   
					 where a.ACTNUMST = @id
				";

                command.Parameters.Add(new SqlParameter("@id", SqlDbType.VarChar)).Value = (glcode == null ? (object)DBNull.Value : glcode);

				using (var r = command.ExecuteReader())
				{
					if (r.Read())
					{
						// Convert.ToInt32 accepts ACTIVE whatever integer or bit type the reader
						// returns for it.
						return Convert.ToInt32(r.GetValue(1)) > 0 ? CheckStatus.Found : CheckStatus.NotActive;
					}
				}
			}

			return CheckStatus.NotFound;
		}

		/// <summary>
		/// Lists only active accounts, sorted by account string. PSTNGTYP 0 becomes 'Balance Sheet'
		/// and any other value becomes 'Profit And Loss'. Type is null when the left join finds no
		/// category.
		/// </summary>
		public DataTable GetGLCodeTable()
		{
			var query = "" +
				@"
				select a.ACTNUMST as [GL Code], d.ACTDESCR as [Name], case when d.PSTNGTYP = 0 then 'Balance Sheet' else 'Profit And Loss' end as [Description], c.ACCATDSC as [Type] 
				  from GL00105 a 
				 inner join GL00100 d on a.ACTNUMBR_1 = d.ACTNUMBR_1 and a.ACTNUMBR_2 = d.ACTNUMBR_2 and a.ACTNUMBR_3 = d.ACTNUMBR_3 and a.ACTNUMBR_4 = d.ACTNUMBR_4 and a.ACTNUMBR_5 = d.ACTNUMBR_5 
				  left join GL00102 c on c.ACCATNUM = d.ACCATNUM
				 where d.ACTIVE = 1
				 order by 1
			";

			if (!_connection.State.HasFlag(ConnectionState.Open))
				_connection.Open();

			var table = new DataTable();

			// Fill leaves an already open connection open, so later calls keep using it.
			using (var da = new SqlDataAdapter(query, _connection))
				da.Fill(table);

			return table;
		}

		/// <summary>
		/// Tax schedules as an Id and Description table, sorted by Id.
		/// </summary>
		public DataTable GetTaxScheduleTable()
		{
			var query = "" +
				@"
				select t.TAXSCHID [Id], t.TXSCHDSC [Description] from TX00101 t order by 1
			";

			if (!_connection.State.HasFlag(ConnectionState.Open))
				_connection.Open();

			var table = new DataTable();

			using (var da = new SqlDataAdapter(query, _connection))
				da.Fill(table);

			return table;
		}

		/// <summary>
		/// Tax details sorted by Id; TXDTLTYP 1 shows as 'Sales', 2 as 'Purchases' and any other
		/// value as an empty string.
		/// </summary>
		public DataTable GetTaxDetailsTable()
		{
			var query = "" +
			@"
				select 
					TAXDTLID Id,
					TXDTLDSC Description,
					case TXDTLTYP when 1 then 'Sales' when 2 then 'Purchases' else '' end TaxType
				from TX00201 
				order by 1
			";

			if (!_connection.State.HasFlag(ConnectionState.Open))
				_connection.Open();

			var table = new DataTable();

			using (var da = new SqlDataAdapter(query, _connection))
				da.Fill(table);

			return table;
		}

		/// <summary>
		/// Lists vendors whose VENDSTTS is 1 or 3, the same set that CheckVendorExists reports as
		/// Found. Due Type is empty and Due is null when the payment terms id has no SY03300 row.
		/// </summary>
		public DataTable GetVendorTable()
		{
			var query = "" +
				@"
				select 
					v.[VENDORID] as [Id], 
					v.[VENDNAME] as [Vendor],
					case v.[TEN99TYPE] 
						when 1 then 'Not a 1099 Vendor'
						when 2 then 'Dividend'
						when 3 then 'Interest'
						when 4 then 'Miscellaneous'
						else ''
					end [1099 Type],
					v.[PYMTRMID] [Payment Terms],
					case p.[DUETYPE] 
						when 1 then 'Net Days'
						when 2 then 'Date'
						when 3 then 'EOM'
						when 4 then 'None'
						when 5 then 'Next Month'
						when 6 then 'Months'
						when 7 then 'Month/Day'
						when 8 then 'Annual'
						else ''
					end [Due Type],
					p.[DUEDTDS] [Due],
					v.[ZIPCODE] as [Zip Code],
					v.[STATE] as [State],
					v.[CITY] as [City],
					v.[ADDRESS1] as [Address Line 1],
					v.[ADDRESS2] as [Address Line 2],
					v.[ADDRESS3] as [Address Line 3]
				  from dbo.PM00200 v
				  left join dbo.SY03300 p on p.[PYMTRMID] = v.[PYMTRMID]
				 where v.[VENDSTTS] in (1, 3)
			";

			if (!_connection.State.HasFlag(ConnectionState.Open))
				_connection.Open();

			var table = new DataTable();

			using (var da = new SqlDataAdapter(query, _connection))
				da.Fill(table);

			return table;
		}

		/// <summary>
		/// The key lookup runs first, so an unknown document number throws before any attachment
		/// row is written. The GUID returned by the second step is what the third step links to the
		/// key.
		/// </summary>
		public void AttachDocument(string docNumber, string fileName, byte[] fileData)
		{
			if (!_connection.State.HasFlag(ConnectionState.Open))
				_connection.Open();

			string busObjKey = ReadBusObjKey(docNumber);
			if (String.IsNullOrEmpty(busObjKey))
				throw new Exception("document '" + docNumber + " not found'");

			string attachmentId = CreateAttachmentItem(fileName, fileData);

			CreateDocumentAttachReference(busObjKey, attachmentId);

		}

		/// <summary>
		/// Builds the key from PM10000 for the first row with this document number. For example,
		/// DOCTYPE 1 and VCHNUMWK "V100" give "0\PM\Payables Transaction\1~V100". Returns null when
		/// there is no row.
		/// </summary>
		private string ReadBusObjKey(string docNumber)
		{
			if (String.IsNullOrEmpty(docNumber))
				throw new ArgumentNullException("docNumber");

			using (SqlCommand command = _connection.CreateCommand())
			{
				command.CommandType = CommandType.Text;
				command.CommandText = "SELECT ('0\\PM\\Payables Transaction\\'+(LTRIM(RTRIM(STR(DOCTYPE)))+'~'+VCHNUMWK)) AS BusObjKey FROM PM10000 WHERE DOCNUMBR = @docNumber";
				command.Parameters.Add(new SqlParameter("@docNumber", SqlDbType.VarChar)).Value = docNumber;

				using (var r = command.ExecuteReader())
				{
					if (r.Read())
						return r.GetString(r.GetOrdinal("BusObjKey"))?.Trim();
				}
			}

			return null;
		}

		/// <summary>
		/// Writes the file bytes to coAttachmentItems and its metadata to CO00101 under one new
		/// GUID, then returns that GUID for the link step.
		/// </summary>
		private string CreateAttachmentItem(string fileName, byte[] fileData)
		{
			if (String.IsNullOrEmpty(fileName))
				throw new ArgumentNullException("fileName");
			if (fileData == null)
				throw new ArgumentNullException("fileData");

			var attachmentId = Guid.NewGuid().ToString();

			// write binary attachment
			using (SqlCommand command = _connection.CreateCommand())
			{
				command.CommandType = CommandType.Text;
				command.CommandText = "INSERT INTO coAttachmentItems (Attachment_ID, BinaryBlob, fileName) VALUES(@id, @data, @name)";
				command.Parameters.Add(new SqlParameter("@id", SqlDbType.VarChar)).Value = attachmentId;
				command.Parameters.Add(new SqlParameter("@data", SqlDbType.Image)).Value = fileData;
				command.Parameters.Add(new SqlParameter("@name", SqlDbType.VarChar)).Value = fileName;

				command.ExecuteNonQuery();
			}

			// CRUSRID is taken from the User ID key of the connection string, not from the
			// database login.
			var userId = new SqlConnectionStringBuilder(_connection.ConnectionString).UserID;
			var crdate = DateTime.Now;

			using (SqlCommand command = _connection.CreateCommand())
			{
				command.CommandType = CommandType.Text;
				command.CommandText = "INSERT INTO CO00101 (Attachment_ID, fileName, Attachment_Description, CRUSRID, CREATDDT, CREATETIME, ODESCTN) VALUES (@id, @name, @description, @crusrid, @crdate, @crtime, @odesctn)";
				command.Parameters.Add(new SqlParameter("@id", SqlDbType.VarChar)).Value = attachmentId;
				command.Parameters.Add(new SqlParameter("@name", SqlDbType.VarChar)).Value = fileName;
				command.Parameters.Add(new SqlParameter("@description", SqlDbType.VarChar)).Value = "";
				command.Parameters.Add(new SqlParameter("@crusrid", SqlDbType.VarChar)).Value = (userId == null ? (object)DBNull.Value : userId);
				command.Parameters.Add(new SqlParameter("@crdate", SqlDbType.DateTime)).Value = crdate.Date;
				// The date and time are stored separately: CREATDDT keeps only the date, and
				// CREATETIME keeps the time of day on 1900-01-01. For example, 14:30 is stored as
				// 1900-01-01 14:30:00.
				command.Parameters.Add(new SqlParameter("@crtime", SqlDbType.DateTime)).Value = new DateTime(1900, 1, 1).Add(crdate.TimeOfDay);
				command.Parameters.Add(new SqlParameter("@odesctn", SqlDbType.VarChar)).Value = "PM";

				command.ExecuteNonQuery();
			}

            return attachmentId;
		}

		/// <summary>
		/// COL_LENGTH checks whether CO00102 has both flag columns. If it does, the row is inserted
		/// with both flags set to 2; if not, it is inserted without them, so the same statement
		/// runs against either table layout.
		/// </summary>
		private void CreateDocumentAttachReference(string busObjKey, string attachmentId)
		{
			if (String.IsNullOrEmpty(busObjKey))
				throw new ArgumentNullException("busObjKey");
			if (String.IsNullOrEmpty(attachmentId))
				throw new ArgumentNullException("attachmentId");

			var userId = new SqlConnectionStringBuilder(_connection.ConnectionString).UserID;
			var crdate = DateTime.Now;

			using (SqlCommand command = _connection.CreateCommand())
			{
				command.CommandType = CommandType.Text;
				command.CommandText = @"
IF COL_LENGTH('CO00102', 'AllowAttachmentFlow') IS NOT NULL AND COL_LENGTH('CO00102', 'AllowAttachmentEmail') IS NOT NULL
	INSERT INTO CO00102(BusObjKey, Attachment_ID, CRUSRID, CREATDDT, CREATETIME, AllowAttachmentFlow, AllowAttachmentEmail)
	VALUES (@busObjKey, @attachmentId, @crusrid, @crdate, @crtime, 2, 2)
ELSE
	INSERT INTO CO00102(BusObjKey, Attachment_ID, CRUSRID, CREATDDT, CREATETIME)
	VALUES (@busObjKey, @attachmentId, @crusrid, @crdate, @crtime)
";
				command.Parameters.Add(new SqlParameter("@busObjKey", SqlDbType.VarChar)).Value = busObjKey;
				command.Parameters.Add(new SqlParameter("@attachmentId", SqlDbType.VarChar)).Value = attachmentId;
				command.Parameters.Add(new SqlParameter("@crusrid", SqlDbType.VarChar)).Value = (userId == null ? (object)DBNull.Value : userId);
				command.Parameters.Add(new SqlParameter("@crdate", SqlDbType.DateTime)).Value = crdate.Date;
				command.Parameters.Add(new SqlParameter("@crtime", SqlDbType.DateTime)).Value = new DateTime(1900, 1, 1).Add(crdate.TimeOfDay);

				command.ExecuteNonQuery();
			}
		}

	}
}
