/*
 * Creates a services sales document (РеализацияТоваровУслуг) in a 1C infobase over a COM
 * connection and reports the outcome in a CreateSaleOfServicesResult instead of throwing. It first
 * settles the contractor: either the predefined "Частное лицо" found by exact name, or one found
 * by INN and, if allowed, created or updated from parameters enriched by FindContractorInfoByINN.
 * It then requires a contractor agreement, fills the document header and one service line per
 * item, and writes the document. If the write fails but a document with the same number exists and
 * IsDocumentTheSame accepts it, that document is reported as the result. The shared step label
 * records the current stage so CatchOneSException can say where a failure happened.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Connector.Interfaces;

namespace OneSConnector
{
    public abstract partial class OneSProviderService : IOneSProvider, IOneSHRMProvider
    {

        public CreateSaleOfServicesResult CreateSaleOfServices(OneSDataFile dataFile, CreateSaleOfServicesParams sale)
        {
            // Updated before each risky stage and passed to CatchOneSException, so the error in
            // the result names the last stage reached.
            var step = "start";
            var result = new CreateSaleOfServicesResult();
            try
            {
                var contractorName =
                    Coalesce(sale.Contractor, sale.ContractorFullName, sale.ContractorName).Trim();
                // Only a legal entity is checked here, and having either an INN or a name is
                // enough. With IsFL false, a blank INN and a name such as "X", this check passes,
                // but the next check still routes the sale to the predefined private-person
                // contractor.
                if (!sale.IsFL && string.IsNullOrEmpty(sale.ContractorINN) && string.IsNullOrEmpty(contractorName))
                    throw new Exception("Не указан ИНН и Контрагент для юр. лица");


                // A blank INN forces the private-person path even when IsFL is false, because
                // without an INN there is nothing to search by.
                var byFl = string.IsNullOrWhiteSpace(sale.ContractorINN) || sale.IsFL;
                var preDefinedContractor = false;
                if (byFl)
                {
                    // The predefined contractor is only looked up by this exact name and is never
                    // created here.
                    contractorName = "Частное лицо";
                    preDefinedContractor = true;
                }
                else
                {
                    // The OrganizationID suffix is added here so the name has the same form as a
                    // name taken from the INN lookup further down.
                    contractorName = BuildNameWithOrganizationIDSuffix(contractorName, sale.OrganizationID);
                }

                // The using declaration disposes the connection when the method returns, after the
                // finally blocks below have dropped their COM references.
                using var oneSConn = OpenConnection(dataFile);
                // orgCode is reused three times: for a new default agreement, for
                // UpdateContractorAgreement and to find the document's organization.
                var orgCode = GetOrgCodeFirstActiveWithChecks(oneSConn);

                // Legal entities are looked up by the ИНН attribute; the private person is looked
                // up by name with exact match required (second argument true).
                dynamic contractor = !byFl
                    ? oneSConn.Connection.Справочники.Контрагенты.НайтиПоРеквизиту("ИНН", sale.ContractorINN)
                    : oneSConn.Connection.Справочники.Контрагенты.НайтиПоНаименованию(contractorName, true);

                // These parameters are built even when the contractor already exists, because
                // UpdateContractorIfChanged compares against them.
                var newContractor = new CreateContractorParams();

                if (byFl)
                {
                    newContractor.ContractorType = ContractorType.FL;
                    newContractor.Name = contractorName;
                    newContractor.FullName = Coalesce(sale.ContractorFullName, sale.ContractorName);
                    // A private person gets empty requisites, which also keeps the INN enrichment
                    // below from running for this path.
                    newContractor.INN = "";
                    newContractor.KPP = "";
                    newContractor.OGRN = "";
                    newContractor.AccountNo = "";
                    newContractor.BankBIK = "";
                    newContractor.Address = "";
                    newContractor.Group = sale.ContractorGroup;
                    newContractor.Currency = sale.CurrencyCode;
                }
                else
                {
                    // A 12-digit INN belongs to a sole proprietor (PB), a 10-digit one to a legal entity (UL).
                    newContractor.ContractorType = sale.ContractorINN.Length > 10 ? ContractorType.PB : ContractorType.UL;
                    newContractor.Name = contractorName;
                    // When no full name is supplied, the suffixed short name is used as the full
                    // name.
                    newContractor.FullName = Coalesce(sale.ContractorFullName, contractorName);
                    newContractor.INN = sale.ContractorINN;
                    newContractor.KPP = sale.ContractorKPP;
                    newContractor.OGRN = sale.ContractorOGRN;
                    newContractor.AccountNo = sale.ContractorAccountNo;
                    newContractor.BankBIK = sale.ContractorBankBIK;
                    newContractor.Address = sale.ContractorAddress;
                    newContractor.Group = sale.ContractorGroup;
                    newContractor.Currency = sale.CurrencyCode;
                }

                // Data from the INN lookup overrides the caller's name, full name and address
                // field by field, and only where the looked-up value is not blank.
                if (!string.IsNullOrWhiteSpace(newContractor.INN))
                {
                    var data = FindContractorInfoByINN(oneSConn, newContractor.INN);
                    if (data != null)
                    {
                        if (!string.IsNullOrWhiteSpace(data.ShortName))
                            newContractor.FullName = data.ShortName;

                        if (!string.IsNullOrWhiteSpace(data.ContractorName))
                            newContractor.Name = BuildNameWithOrganizationIDSuffix(data.ContractorName ?? "", sale.OrganizationID);

                        if (!string.IsNullOrWhiteSpace(data.Address?.View))
                            newContractor.Address = data.Address.View;

                        if (!string.IsNullOrWhiteSpace(data.Address?.JsonValue))
                            newContractor.AddressJson = data.Address.JsonValue;
                    }
                }

                try
                {
                    // An empty reference means neither the INN search nor the name search matched.
                    if (OneSExtensions.IsEmptyRef(contractor))
                    {
                        if (preDefinedContractor)
                        {
                            throw new Exception($"Предопределенный контрагент '{contractorName}' не найден.");
                        }

                        // Without this flag a missing contractor is an error instead of being
                        // created.
                        if (!sale.NeedCreateOrUpdateContactor)
                        {
                            throw new Exception($"Контрагент '{contractorName}' c ИНН {sale.ContractorINN} не найден.");
                        }

                        // AddContractor returns a code; the contractor is read back by that code
                        // so the rest of the method works with a live 1C reference.
                        var id = AddContractor(oneSConn, newContractor, byFl);

                        contractor = oneSConn.Connection.Справочники.Контрагенты.НайтиПоКоду(id);
                        if (OneSExtensions.IsEmptyRef(contractor))
                        {
                            throw new Exception($"Контрагент не найден по ИНН {sale.ContractorINN} и названию {contractorName}, и не может быть создан.");
                        }

                        // A default agreement is added only for a newly created contractor and
                        // only when its DefNumber is set.
                        if (!string.IsNullOrEmpty(sale.DefaultAgreement?.DefNumber))
                        {
                            AddContractorAgreement(oneSConn, orgCode, contractor, sale.DefaultAgreement);
                        }
                    }
                    else
                    {
                        // An existing contractor is updated only when it is not the predefined
                        // one; bank details are skipped for private persons.
                        if (!preDefinedContractor && sale.NeedCreateOrUpdateContactor)
                        {
                            step = nameof(UpdateContractorIfChanged);
                            UpdateContractorIfChanged(oneSConn, contractor, newContractor, skipBank: byFl);
                        }
                    }

                    // The name is re-read from 1C so the error messages below show the stored name
                    // rather than the requested one.
                    contractorName = contractor.Наименование?.ToString();

                    // Both paths fail without an agreement matching AgreementPrefix, but only a
                    // non-predefined contractor gets UpdateContractorAgreement.
                    string? agreement = FindContractorAgreementCode(oneSConn, contractor, sale.AgreementPrefix);

                    if (preDefinedContractor)
                    {
                        if (agreement == null)
                        {
                            throw new Exception($"Договор контрагента '{contractorName}' не найден.");
                        }
                    }
                    else
                    {
                        if (agreement == null)
                        {
                            throw new Exception($"Договор контрагента '{contractorName}' не найден.");
                        }

                        UpdateContractorAgreement(oneSConn, contractor, agreement, sale.DefaultAgreement, orgCode);
                    }

                    dynamic doc = oneSConn.Connection.Документы.РеализацияТоваровУслуг.СоздатьДокумент()
                                  ?? throw new Exception("Не удалось создать документ 'РеализацияТоваровУслуг'");
                    // Holds either the newly written document's reference or the matching existing
                    // document, for ProcessUpdDocuments.
                    dynamic? actRef = null;
                    try
                    {
                        step = "operation";
                        doc.ВидОперации = oneSConn.Connection.Перечисления.ВидыОперацийРеализацияТоваров.Услуги;

                        step = "find organization " + orgCode;
                        dynamic org = oneSConn.Connection.Справочники.Организации.НайтиПоКоду(orgCode);
                        step = "organization";
                        doc.Организация = org;


                        step = "contractor";

                        doc.Контрагент = contractor;

                        // The number and comment are set only when InvoiceNo is present; if
                        // GetActNumber returns null, Номер is left unset.
                        if (!string.IsNullOrWhiteSpace(sale.InvoiceNo))
                        {
                            step = "InvoiceNo";

                            string? number = sale.GetActNumber();

                            if (number != null)
                                doc.Номер = number;

                            step = "comment";
                            doc.Комментарий = sale.InvoiceNo;
                        }

                        step = "bank account";
                        doc.БанковскийСчетОрганизации = org.ОсновнойБанковскийСчет;

                        step = "agreement";
                        doc.ДоговорКонтрагента = oneSConn.Connection.Справочники.ДоговорыКонтрагентов.НайтиПоКоду(agreement);

                        step = "CurrencyCode";
                        // A missing currency code falls back to "643".
                        doc.ВалютаДокумента =
                            oneSConn.Connection.Справочники.Валюты.НайтиПоКоду(sale.CurrencyCode ?? "643");

                        step = "ContractorAccount";
                        doc.СчетУчетаРасчетовСКонтрагентом = oneSConn.Connection.ПланыСчетов.Хозрасчетный.НайтиПоКоду(sale.ContractorAccount ?? "");

                        step = "ExpenseAccount";
                        doc.СчетУчетаРасчетовПоАвансам = oneSConn.Connection.ПланыСчетов.Хозрасчетный.НайтиПоКоду(sale.ExpenseAccount ?? "");

                        step = "СпособыЗачетаАвансов";

                        doc.СпособЗачетаАвансов = GetEnumerationByName(oneSConn.Connection.Перечисления.СпособыЗачетаАвансов, "Автоматически");

                        step = "NDSIncluded";

                        // A missing NDSIncluded means amounts are treated as including VAT.
                        doc.СуммаВключаетНДС = sale.NDSIncluded ?? true;

                        // Zero-based line index used only inside step labels such as "[2]: Price".
                        var lineNumber = 0;



                        step = "start items processing";
                        // A null Items list or null entries are skipped; with no items the
                        // document is written without service lines.
                        foreach (var item in sale.Items?.Where(x => x != null) ?? Enumerable.Empty<CreateSaleOfServicesItemParams>())
                        {
                            step = $"[{lineNumber}]: item start";
                            dynamic serviceLine = doc.Услуги.Добавить();

                            step = $"[{lineNumber}]: Find Nomenclature";
                            // A line whose nomenclature cannot be resolved stops the whole
                            // document before it is written.
                            string nomenclatureId = FindNomenclatureCode(oneSConn, item)
                                                    ?? throw new Exception($"Номенклатура '{item.NomenclatureName}' не найдена");

                            step = $"[{lineNumber}]: Nomenclature";
                            serviceLine.Номенклатура = oneSConn.Connection.Справочники.Номенклатура.НайтиПоКоду(nomenclatureId);

                            step = $"[{lineNumber}]: Description";
                            serviceLine.Содержание = item.Description ?? "";

                            step = $"[{lineNumber}]: Quantity";
                            // Missing Quantity and Price are written as 0 on the line.
                            serviceLine.Количество = item.Quantity.GetValueOrDefault();

                            step = $"[{lineNumber}]: Price";
                            serviceLine.Цена = item.Price.GetValueOrDefault();

                            step = $"[{lineNumber}]: Total";
                            // Total wins when given; otherwise Quantity 3 and Price 200 give 600,
                            // and a missing Quantity counts as 1, so Price 500 alone gives 500
                            // while the line's quantity stays 0.
                            serviceLine.Сумма = item.Total ?? (item.Quantity ?? 1) * (item.Price ?? 0);

                            step = $"[{lineNumber}]: NDSRate";

                            // A line without an NDSRate gets the rate named by WithoutVatRateName.
                            serviceLine.СтавкаНДС = OneSEnumerations.FindEnumerationByName(oneSConn.Connection.Перечисления.СтавкиНДС,
                                item.NDSRate ?? WithoutVatRateName);

                            step = $"[{lineNumber}]: NDSTotal";
                            serviceLine.СуммаНДС = item.NDSTotal ?? 0;

                            step = $"[{lineNumber}]: NomenclatureGroup";
                            // The nomenclature group is found by name and stored as the line's
                            // subconto.
                            serviceLine.Субконто = oneSConn.Connection.Справочники.НоменклатурныеГруппы.НайтиПоНаименованию(item.NomenclatureGroup);

                            step = $"[{lineNumber}]: IncomeAccount";
                            serviceLine.СчетДоходов = oneSConn.Connection.ПланыСчетов.Хозрасчетный.НайтиПоКоду(item.IncomeAccount ?? "");

                            step = $"[{lineNumber}]: ExpenseAccount";
                            serviceLine.СчетРасходов = oneSConn.Connection.ПланыСчетов.Хозрасчетный.НайтиПоКоду(item.ExpenseAccount ?? "");

                            step = $"[{lineNumber}]: NDSAccount";
                            serviceLine.СчетУчетаНДСПоРеализации = oneSConn.Connection.ПланыСчетов.Хозрасчетный.НайтиПоКоду(item.NDSAccount ?? "");
                            step = $"[{lineNumber}]: item done";
                            lineNumber++;
                        }

                        step = "PostingDate";
                        // The date is set after all lines, defaulting to the current local time.
                        doc.Дата = sale.PostingDate ?? DateTime.Now;
                        try
                        {
                            step = "Save()";
                            // Записать is invoked by name through ComObjectAccessor with no
                            // arguments.
                            ComObjectAccessor.With((object)doc, null).Do("Записать", Array.Empty<object>());

                            step = "ActCode";
                            // The number is read after the write, so it reflects whatever number
                            // 1C kept or assigned.
                            result.ActCode = doc.Номер?.ToString()?.Trim();

                            result.ActDate = (DateTime)doc.Дата;

                            result.Error = OneSError.OK;

                            actRef = doc.Ссылка;
                        }
                        catch (Exception)
                        {
                            // A failed write is recovered only when the document has a number and
                            // a document with that number already exists; otherwise the original
                            // exception is rethrown.
                            var docNumber = doc.Номер?.ToString().Trim();

                            if (string.IsNullOrWhiteSpace(docNumber)) throw;

                            dynamic? existDoc = FindSaleOfServicesDocumentByNumber(oneSConn, docNumber);

                            if (existDoc == null) throw;

                            // A same-numbered document that IsDocumentTheSame rejects for this
                            // InvoiceNo and contractor is reported as ActAlreadyExists; one it
                            // accepts is returned as success with ActAlreadyExists set.
                            if (!IsDocumentTheSame(existDoc, sale.InvoiceNo, contractor))
                            {
                                throw new OneSException(OneSError.ActAlreadyExists,
                                    $"Акт реализации товаров и услуг с номером {docNumber} уже существует в 1С", true);
                            }

                            result.ActCode = existDoc.Номер?.ToString()?.Trim();

                            result.ActAlreadyExists = true;

                            result.ActDate = (DateTime)existDoc.Дата;

                            result.Error = OneSError.OK;

                            // Here the found document object itself serves as the reference,
                            // unlike the Ссылка taken after a successful write.
                            actRef = existDoc;
                        }

                        step = nameof(ProcessUpdDocuments);
                        // Runs for both a newly written and a matching existing document.
                        ProcessUpdDocuments(result, oneSConn, actRef, sale);
                    }
                    finally
                    {
                        // References to the COM objects are dropped before the connection is
                        // disposed.
                        doc = null;
                        actRef = null;
                    }
                }
                finally
                {
                    contractor = null;
                }
            }
            catch (Exception exception)
            {
                // Every failure, including validation errors, ends up in the result together with
                // the stage label.
                CatchOneSException(exception, result, step);
            }

            return result;
        }
    }
}
