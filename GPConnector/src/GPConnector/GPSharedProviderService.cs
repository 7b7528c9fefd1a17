/*
 * Implements IGPProvider over eConnect, taking the connection string as a parameter on every call,
 * so the class keeps no fields or connection state. Each public method does its work inside
 * try/catch and reports failure through ErrorMessage and Exception on its result object instead of
 * throwing. To create a transaction, the caller's GP_ types are copied field by field into
 * eConnect serialization types through the CopyToEConnectType overloads. The copies are wrapped in
 * an eConnectType, turned into XML by SerializeObject and passed to CreateTransactionEntity.
 * TestConnection sends a minimal GetEntity request, and the next-number methods call
 * GetNextDocNumbers with Increment.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Connector.Interfaces;
using Microsoft.Dynamics.GP.eConnect;
using Microsoft.Dynamics.GP.eConnect.Serialization;


namespace GPConnector
{
    /// <summary>
    /// Provides the service methods for a shared GP connector. This means that the service must not reference GP connection string, but be able to use the eConnect with any login and database from the connection string.
    /// </summary>
    internal class GPSharedProviderService : IGPProvider
    {
        /// <summary>
        /// Proves the connection string works by making a real eConnect GetEntity request and
        /// checking only that some response text comes back; the content of the response is not
        /// parsed.
        /// </summary>
        public GP_ProviderResult TestConnection(string connectionString)
        {
            GP_ProviderResult result = new GP_ProviderResult();
            try
            {
                using (eConnectMethods cnnMethods = new eConnectMethods())
                {
                    eConnectType eConnectXml = new eConnectType();
                    RQeConnectOutType rQeConnectOutType = new RQeConnectOutType();
                    eConnectOut eConnectOut = new eConnectOut();

                    // These eConnectOut values form the whole request; the document type is only a
                    // probe target, so changing it changes which data eConnect must reach to
                    // answer.
                    eConnectOut.ACTION = 1;
                    eConnectOut.DOCTYPE = "Payables_Transaction";
                    eConnectOut.OUTPUTTYPE = 0;
                    eConnectOut.FORLIST = 1;
                    eConnectOut.ROWCOUNT = 1;


                    rQeConnectOutType.eConnectOut = eConnectOut;
                    // eConnectType holds requests as an array, so the single request is wrapped in
                    // a one-element array.
                    RQeConnectOutType[] rQeConnectOutTypes = { rQeConnectOutType };


                    eConnectXml.RQeConnectOutType = rQeConnectOutTypes;

                    using (var memoryStream = new MemoryStream())
                    {
                        // The request is serialized with its runtime type and then loaded into an
                        // XmlDocument so that OuterXml supplies the string that GetEntity accepts.
                        var xmlSerializer = new XmlSerializer(eConnectXml.GetType());
                        xmlSerializer.Serialize(memoryStream, eConnectXml);
                        // Serialize leaves the stream positioned at its end; without rewinding to
                        // 0 the reader would see no content and Load would fail on an empty
                        // document.
                        memoryStream.Position = 0;

                        using (var xmlTextReader = new XmlTextReader(memoryStream))
                        {
                            XmlDocument xmldoc = new XmlDocument();
                            xmldoc.Load(xmlTextReader);
                            string xmlString = cnnMethods.GetEntity(connectionString, xmldoc.OuterXml);
                            // A null, empty or whitespace-only reply counts as failure with
                            // "Invalid response"; any other reply sets ErrorMessage to null, which
                            // callers can read as success.
                            result.ErrorMessage = string.IsNullOrWhiteSpace(xmlString) ? "Invalid response" : null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Message gives a short text for display, while ToString keeps the exception type,
                // stack trace and inner exceptions for diagnosis.
                result.ErrorMessage = ex.Message;
                result.Exception = ex.ToString();
            }
            return result;
        }

        /// <summary>
        /// Asks eConnect for the next payables voucher number, passing
        /// IncrementDecrement.Increment; on failure VoucherNumber keeps its default value and the
        /// error fields are filled instead.
        /// </summary>
        public GP_NextVoucherResult GetPMNextVoucherNumber(string connectionString)
        {
            GP_NextVoucherResult result = new GP_NextVoucherResult();
            try
            {
                // GetNextDocNumbers is disposable, so the using block releases it even when the
                // call throws into the catch below.
                using (var voucherNum = new GetNextDocNumbers())
                {
                    result.VoucherNumber = voucherNum.GetPMNextVoucherNumber(IncrementDecrement.Increment, connectionString);
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                result.Exception = ex.ToString();
            }
            return result;
        }

        /// <summary>
        /// Sends one payables transaction to eConnect; ResultXml holds whatever
        /// CreateTransactionEntity returns and is left unset when copying, serialization or the
        /// eConnect call throws.
        /// </summary>
        public GP_ProviderResult CreatePMTransactionEntity(string connectionString, GP_PMTransactionType transaction)
        {
            GP_ProviderResult result = new GP_ProviderResult();
            try
            {
                eConnectType eConnectXml = new eConnectType();
                // Example: a transaction with a PMTransactionInsert and two distribution items
                // becomes one PMTransactionType with taPMTransactionInsert set and a two-element
                // taPMDistribution_Items array.
                eConnectXml.PMTransactionType = new PMTransactionType[] { CopyToEConnectType(transaction) };

                // The XML is built before eConnectMethods is created, so a serialization failure
                // reaches the catch without opening an eConnect object.
                var xmlString = SerializeObject(eConnectXml);

                using (var cnnMethods = new eConnectMethods())
                {
                    result.ResultXml = cnnMethods.CreateTransactionEntity(connectionString, xmlString);
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                result.Exception = ex.ToString();
            }
            return result;
        }

        /// <summary>
        /// Same pattern as GetPMNextVoucherNumber, but for the next receipt number; ReceiptNumber
        /// keeps its default value when the call throws.
        /// </summary>
        public GP_NextReceiptResult GetNextPOPReceiptNumber(string connectionString)
        {
            GP_NextReceiptResult result = new GP_NextReceiptResult();
            try
            {
                using (var voucherNum = new GetNextDocNumbers())
                {
                    result.ReceiptNumber = voucherNum.GetNextPOPReceiptNumber(IncrementDecrement.Increment, connectionString);
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                result.Exception = ex.ToString();
            }
            return result;
        }

        /// <summary>
        /// Sends one match-invoice transaction through the same copy, serialize and
        /// CreateTransactionEntity sequence as CreatePMTransactionEntity.
        /// </summary>
        public GP_ProviderResult CreateMatchInvoiceTransactionEntity(string connectionString, GP_POPEnterMatchInvoiceType transaction)
        {
            GP_ProviderResult result = new GP_ProviderResult();
            try
            {
                eConnectType eConnectXml = new eConnectType();
                eConnectXml.POPEnterMatchInvoiceType = new POPEnterMatchInvoiceType[] { CopyToEConnectType(transaction) };

                var xmlString = SerializeObject(eConnectXml);

                using (var cnnMethods = new eConnectMethods())
                {
                    result.ResultXml = cnnMethods.CreateTransactionEntity(connectionString, xmlString);
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                result.Exception = ex.ToString();
            }
            return result;
        }

        /// <summary>
        /// The null-conditional operators mean a null transaction yields a PMTransactionType whose
        /// two members are null, and a null item list yields a null array rather than an empty one.
        /// </summary>
        private static PMTransactionType CopyToEConnectType(GP_PMTransactionType transaction)
        {
            var pmTransactionType = new PMTransactionType()
            {
                taPMTransactionInsert = CopyToEConnectType(transaction?.PMTransactionInsert),
                taPMDistribution_Items = transaction?.PMDistribution_Items?.Select(m => CopyToEConnectType(m)).ToArray()
            };
            return pmTransactionType;
        }

        /// <summary>
        /// Copies every settable value by matching property name; a property added to
        /// GP_PMTransactionInsert but not listed here is silently dropped from the XML sent to
        /// eConnect.
        /// </summary>
        private static taPMTransactionInsert CopyToEConnectType(GP_PMTransactionInsert value)
        {
            // Null input maps to null, so an absent header is simply left out of the serialized
            // transaction instead of causing an exception here.
            if (value == null)
                return null;

            var result = new taPMTransactionInsert()
            {
                CURNCYID = value.CURNCYID,
                Tax_Date = value.Tax_Date,
                PRCTDISCSpecified = value.PRCTDISCSpecified,
                PRCTDISC = value.PRCTDISC,
                MSCSCHID = value.MSCSCHID,
                FRTSCHID = value.FRTSCHID,
                PCHSCHID = value.PCHSCHID,
                XCHGRATE = value.XCHGRATE,
                PTDUSRID = value.PTDUSRID,
                MDFUSRID = value.MDFUSRID,
                APDSTKAM = value.APDSTKAM,
                DISTKNAM = value.DISTKNAM,
                DISAMTAVSpecified = value.DISAMTAVSpecified,
                DISAMTAV = value.DISAMTAV,
                SHIPMTHD = value.SHIPMTHD,
                PORDNMBR = value.PORDNMBR,
                POSTEDDT = value.POSTEDDT,
                MSCCHAMT = value.MSCCHAMT,
                RATETPID = value.RATETPID,
                EXCHDATE = value.EXCHDATE,
                USRDEFND3 = value.USRDEFND3,
                USRDEFND2 = value.USRDEFND2,
                USRDEFND1 = value.USRDEFND1,
                RequesterTrx = value.RequesterTrx,
                CREATEDIST = value.CREATEDIST,
                BatchCHEKBKID = value.BatchCHEKBKID,
                TIME1 = value.TIME1,
                EXPNDATE = value.EXPNDATE,
                DATELMTS = value.DATELMTS,
                RTCLCMTD = value.RTCLCMTD,
                TRXDTDEF = value.TRXDTDEF,
                RATEVARC = value.RATEVARC,
                DYSTINCR = value.DYSTINCR,
                RATEEXPR = value.RATEEXPR,
                EXTBLSRC = value.EXTBLSRC,
                EXGTBDSC = value.EXGTBDSC,
                PRVDSLMT = value.PRVDSLMT,
                USRDEFND4 = value.USRDEFND4,
                TEN99AMNT = value.TEN99AMNT,
                TAXAMNT = value.TAXAMNT,
                DISCDATE = value.DISCDATE,
                DSCDLRAMSpecified = value.DSCDLRAMSpecified,
                DSCDLRAM = value.DSCDLRAM,
                DUEDATE = value.DUEDATE,
                TAXSCHID = value.TAXSCHID,
                PYMTRMID = value.PYMTRMID,
                VADDCDPR = value.VADDCDPR,
                PRCHAMNT = value.PRCHAMNT,
                VADCDTRO = value.VADCDTRO,
                DOCDATE = value.DOCDATE,
                DOCAMNT = value.DOCAMNT,
                DOCTYPE = value.DOCTYPE,
                DOCNUMBR = value.DOCNUMBR,
                VENDORID = value.VENDORID,
                VCHNUMWK = value.VCHNUMWK,
                BACHNUMB = value.BACHNUMB,
                PSTGDATE = value.PSTGDATE,
                FRTAMNT = value.FRTAMNT,
                CHRGAMNT = value.CHRGAMNT,
                CAMCBKID = value.CAMCBKID,
                TRDISAMT = value.TRDISAMT,
                TRXDSCRN = value.TRXDSCRN,
                CHEKBKID = value.CHEKBKID,
                CRCARDDT = value.CRCARDDT,
                CCRCTNUM = value.CCRCTNUM,
                CARDNAME = value.CARDNAME,
                CHEKNMBR = value.CHEKNMBR,
                CASHAMNT = value.CASHAMNT,
                CCAMPYNM = value.CCAMPYNM,
                CAMPYNBR = value.CAMPYNBR,
                CHEKDATE = value.CHEKDATE,
                CHAMCBID = value.CHAMCBID,
                CHEKAMNT = value.CHEKAMNT,
                CAMPMTNM = value.CAMPMTNM,
                CAMTDATE = value.CAMTDATE,
                CDOCNMBR = value.CDOCNMBR,
                CRCRDAMT = value.CRCRDAMT,
                USRDEFND5 = value.USRDEFND5
            };

            return result;
        }

        /// <summary>
        /// Maps one payables distribution line by name; callers reach it through Select, so the
        /// output array keeps the order of the input list.
        /// </summary>
        private static taPMDistribution_ItemsTaPMDistribution CopyToEConnectType(GP_PMDistribution_ItemsTaPMDistribution value)
        {
            if (value == null)
                return null;

            var result = new taPMDistribution_ItemsTaPMDistribution()
            {
                USRDEFND3 = value.USRDEFND3,
                USRDEFND2 = value.USRDEFND2,
                USRDEFND1 = value.USRDEFND1,
                RequesterTrx = value.RequesterTrx,
                CRDTAMNT = value.CRDTAMNT,
                DEBITAMT = value.DEBITAMT,
                USRDEFND4 = value.USRDEFND4,
                ACTNUMST = value.ACTNUMST,
                DistRef = value.DistRef,
                DISTTYPE = value.DISTTYPE,
                DSTSQNUM = value.DSTSQNUM,
                VENDORID = value.VENDORID,
                VCHRNMBR = value.VCHRNMBR,
                DOCTYPE = value.DOCTYPE,
                ACTINDX = value.ACTINDX,
                USRDEFND5 = value.USRDEFND5
            };

            return result;
        }

        /// <summary>
        /// Builds the four parts of a match-invoice transaction, header, invoice lines,
        /// distributions and line taxes, and applies the same null rules as the payables overload
        /// to each part.
        /// </summary>
        private POPEnterMatchInvoiceType CopyToEConnectType(GP_POPEnterMatchInvoiceType transaction)
        {
            var pmTransactionType = new POPEnterMatchInvoiceType()
            {
                taPopEnterMatchInvHdr = CopyToEConnectType(transaction?.PopEnterMatchInvHdr),
                taPopEnterMatchInvLine_Items = transaction?.PopEnterMatchInvLine_Items?.Select(m => CopyToEConnectType(m)).ToArray(),
                taPopDistribution_Items = transaction?.PopDistribution_Items?.Select(m => CopyToEConnectType(m)).ToArray(),
                taPopRcptLineTaxInsert_Items = transaction?.PopRcptLineTaxInsert_Items?.Select(m => CopyToEConnectType(m)).ToArray()
            };
            return pmTransactionType;
        }

        /// <summary>
        /// Maps the match-invoice header by property name; a null header returns null and is left
        /// out of the XML.
        /// </summary>
        private taPopEnterMatchInvHdr CopyToEConnectType(GP_PopEnterMatchInvHdr value)
        {
            if (value == null)
                return null;

            var result = new taPopEnterMatchInvHdr()
            {
                USINGHEADERLEVELTAXES = value.USINGHEADERLEVELTAXES,
                CURNCYID = value.CURNCYID,
                XCHGRATE = value.XCHGRATE,
                RATETPID = value.RATETPID,
                EXPNDATE = value.EXPNDATE,
                EXCHDATE = value.EXCHDATE,
                EXGTBDSC = value.EXGTBDSC,
                EXTBLSRC = value.EXTBLSRC,
                RATEEXPR = value.RATEEXPR,
                DYSTINCR = value.DYSTINCR,
                RATEVARC = value.RATEVARC,
                TRXDTDEF = value.TRXDTDEF,
                RTCLCMTD = value.RTCLCMTD,
                PRVDSLMT = value.PRVDSLMT,
                DATELMTS = value.DATELMTS,
                DUEDATE = value.DUEDATE,
                DISCDATE = value.DISCDATE,
                NOTETEXT = value.NOTETEXT,
                RequesterTrx = value.RequesterTrx,
                CREATEDIST = value.CREATEDIST,
                BackoutTradeDiscTax = value.BackoutTradeDiscTax,
                VADCDTRO = value.VADCDTRO,
                USRDEFND1 = value.USRDEFND1,
                USRDEFND2 = value.USRDEFND2,
                USRDEFND3 = value.USRDEFND3,
                MSCTXAMT = value.MSCTXAMT,
                USRDEFND4 = value.USRDEFND4,
                FRTTXAMT = value.FRTTXAMT,
                FRTSCHID = value.FRTSCHID,
                POPRCTNM = value.POPRCTNM,
                VNDDOCNM = value.VNDDOCNM,
                receiptdate = value.receiptdate,
                BACHNUMB = value.BACHNUMB,
                VENDORID = value.VENDORID,
                VENDNAME = value.VENDNAME,
                SUBTOTAL = value.SUBTOTAL,
                TRDISAMT = value.TRDISAMT,
                FRTAMNT = value.FRTAMNT,
                MISCAMNT = value.MISCAMNT,
                TAXAMNT = value.TAXAMNT,
                TEN99AMNT = value.TEN99AMNT,
                PYMTRMID = value.PYMTRMID,
                DSCPCTAM = value.DSCPCTAM,
                DSCPCTAMSpecified = value.DSCPCTAMSpecified,
                DSCDLRAM = value.DSCDLRAM,
                DSCDLRAMSpecified = value.DSCDLRAMSpecified,
                DISAVAMT = value.DISAVAMT,
                DISAVAMTSpecified = value.DISAVAMTSpecified,
                USER2ENT = value.USER2ENT,
                TIME1 = value.TIME1,
                AUTOCOST = value.AUTOCOST,
                TAXSCHID = value.TAXSCHID,
                Purchase_Freight_Taxable = value.Purchase_Freight_Taxable,
                Purchase_Misc_Taxable = value.Purchase_Misc_Taxable,
                MSCSCHID = value.MSCSCHID,
                USRDEFND5 = value.USRDEFND5
            };
            return result;
        }

        /// <summary>
        /// Maps one invoice line by name; Revalue_Inventory is written to the XML only when
        /// Revalue_InventorySpecified is copied as true.
        /// </summary>
        private taPopEnterMatchInvLine_ItemsTaPopEnterMatchInvLine CopyToEConnectType(GP_PopEnterMatchInvLine_ItemsTaPopEnterMatchInvLine value)
        {
            if (value == null)
                return null;

            var result = new taPopEnterMatchInvLine_ItemsTaPopEnterMatchInvLine()
            {
                Purchase_Item_Tax_Schedu = value.Purchase_Item_Tax_Schedu,
                Purchase_Site_Tax_Schedu = value.Purchase_Site_Tax_Schedu,
                TAXAMNT = value.TAXAMNT,
                RequesterTrx = value.RequesterTrx,
                POLNENUM = value.POLNENUM,
                AutoInvoice = value.AutoInvoice,
                Purchase_IV_Item_Taxable = value.Purchase_IV_Item_Taxable,
                CURNCYID = value.CURNCYID,
                ProjNum = value.ProjNum,
                CostCatID = value.CostCatID,
                TrackedDropShipped = value.TrackedDropShipped,
                USRDEFND1 = value.USRDEFND1,
                USRDEFND2 = value.USRDEFND2,
                USRDEFND3 = value.USRDEFND3,
                LandedCost = value.LandedCost,
                AUTOCOST = value.AUTOCOST,
                NONINVEN = value.NONINVEN,
                EXTDCOST = value.EXTDCOST,
                POPRCTNM = value.POPRCTNM,
                POPMtchShpRcpt = value.POPMtchShpRcpt,
                ShipRCPTLNNM = value.ShipRCPTLNNM,
                PONUMBER = value.PONUMBER,
                QTYINVCD = value.QTYINVCD,
                Revalue_Inventory = value.Revalue_Inventory,
                Revalue_InventorySpecified = value.Revalue_InventorySpecified,
                ITEMNMBR = value.ITEMNMBR,
                VENDORID = value.VENDORID,
                RCPTLNNM = value.RCPTLNNM,
                VNDITNUM = value.VNDITNUM,
                VNDITDSC = value.VNDITDSC,
                VarianceAccount = value.VarianceAccount,
                UOFM = value.UOFM,
                UNITCOST = value.UNITCOST,
                USRDEFND4 = value.USRDEFND4,
                USRDEFND5 = value.USRDEFND5
            };
            return result;
        }

        /// <summary>
        /// Maps one purchasing distribution line by name and returns null for a null input entry.
        /// </summary>
        private taPopDistribution_ItemsTaPopDistribution CopyToEConnectType(GP_PopDistribution_ItemsTaPopDistribution value)
        {
            if (value == null)
                return null;

            var result = new taPopDistribution_ItemsTaPopDistribution()
            {
                USRDEFND3 = value.USRDEFND3,
                USRDEFND2 = value.USRDEFND2,
                USRDEFND1 = value.USRDEFND1,
                RequesterTrx = value.RequesterTrx,
                VENDORID = value.VENDORID,
                DISTTYPE = value.DISTTYPE,
                USRDEFND4 = value.USRDEFND4,
                DistRef = value.DistRef,
                CRDTAMNT = value.CRDTAMNT,
                ACTNUMST = value.ACTNUMST,
                ACTINDX = value.ACTINDX,
                SEQNUMBR = value.SEQNUMBR,
                POPRCTNM = value.POPRCTNM,
                POPTYPE = value.POPTYPE,
                DEBITAMT = value.DEBITAMT,
                USRDEFND5 = value.USRDEFND5
            };
            return result;
        }

        /// <summary>
        /// Maps one receipt-line tax entry by name; entries relate to receipt lines through the
        /// values copied from RCPTLNNM and POPRCTNM, not through their position.
        /// </summary>
        private taPopRcptLineTaxInsert_ItemsTaPopRcptLineTaxInsert CopyToEConnectType(GP_PopRcptLineTaxInsert_ItemsTaPopRcptLineTaxInsert value)
        {
            if (value == null)
                return null;

            var result = new taPopRcptLineTaxInsert_ItemsTaPopRcptLineTaxInsert()
            {
                USRDEFND3 = value.USRDEFND3,
                USRDEFND2 = value.USRDEFND2,
                USRDEFND1 = value.USRDEFND1,
                RequesterTrx = value.RequesterTrx,
                MSCTXAMT = value.MSCTXAMT,
                FRTTXAMT = value.FRTTXAMT,
                RCPTLNNM = value.RCPTLNNM,
                USRDEFND4 = value.USRDEFND4,
                TOTPURCH = value.TOTPURCH,
                TAXAMNT = value.TAXAMNT,
                ACTNUMST = value.ACTNUMST,
                ACTINDX = value.ACTINDX,
                TAXTYPE = value.TAXTYPE,
                TAXDTLID = value.TAXDTLID,
                POPRCTNM = value.POPRCTNM,
                VENDORID = value.VENDORID,
                TAXPURCH = value.TAXPURCH,
                USRDEFND5 = value.USRDEFND5
            };
            return result;
        }

        /// <summary>
        /// Serializes using obj.GetType() instead of typeof(T), so the runtime type decides the
        /// XML; a null obj throws here, and the calling method's catch reports it.
        /// </summary>
        private static string SerializeObject<T>(T obj)
        {
            var xmlSerializer = new XmlSerializer(obj.GetType());
            // Because StringWriter reports UTF-16 as its encoding, the XML declaration in the
            // returned string names utf-16.
            using (var textWriter = new StringWriter())
            {
                xmlSerializer.Serialize(textWriter, obj);
                // Returning inside the using block still disposes the writer once the string has
                // been taken.
                return textWriter.ToString();
            }
        }
    }
}
