/*
 * Looks up a contractor's agreements in a 1C catalog through a dynamic connection and returns one
 * agreement's code. It first collects every agreement that is not marked deleted, then picks the
 * latest-dated one, filtered by name when prefixes are given. It throws if the chosen agreement
 * has no usable date.
 */
using Connector;
using Connector.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OneSConnector
{
    abstract public partial class OneSProviderService : IOneSProvider, IOneSHRMProvider
    {


        internal string FindContractorAgreementCode(IOneSConnection connection, dynamic contractor, string agreementPrefix)
        {
            // An empty contractor reference returns null before the catalog is queried.
            if (OneSExtensions.IsEmptyRef(contractor))
                return null;

            List<AgreementInfo> agreementInfos = new List<AgreementInfo>();

            dynamic emptyParent = connection.Connection.Справочники.ДоговорыКонтрагентов.ПустаяСсылка();

            dynamic selection = connection.Connection.Справочники.ДоговорыКонтрагентов.Выбрать(emptyParent, contractor);
            try
            {
                while (selection.Следующий() == true)
                {
                    dynamic cur = selection;


                    var deleted = cur.ПометкаУдаления;
                    var date = cur.Дата;
                    try
                    {
                        // Agreements marked for deletion are skipped. The finally block still
                        // clears the row values.
                        if (deleted == true)
                            continue;
                        agreementInfos.Add(new AgreementInfo
                        {
                            Id = cur.Код.ToString(),
                            Name = cur.Наименование.ToString(),
                            Date = date as DateTime?
                        });
                    }
                    finally
                    {
                        deleted = null;
                        date = null;
                    }

                }
            }
            finally
            {
                selection = null;
                emptyParent = null;
            }


            AgreementInfo chosen = null;

            if (!string.IsNullOrEmpty(agreementPrefix))
            {
                var prefixes = agreementPrefix.Split(';');
                foreach (var prefix in prefixes)
                {
                    // Prefixes are tried in the order listed, as case-insensitive substrings of
                    // the name. With "A;B", a match on A wins even when B also matches.
                    List<AgreementInfo> agreements = agreementInfos.Where(x => x.Name.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                    if (agreements.Any())
                    {
                        // OrderBy sorts null dates first, so Last picks the latest dated
                        // agreement. An undated one is chosen only when all matches are undated,
                        // and the date check then throws.
                        chosen = agreements.OrderBy(m => m.Date).Last();
                        break;
                    }
                }
            }
            else
            {
                chosen = agreementInfos.OrderBy(m => m.Date).LastOrDefault();
            }


            if (chosen != null)
            {
                if (!chosen.Date.HasValue || chosen.Date.Value.Year < MinYear)
                    throw new Exception("У договора " + chosen.Name + " с Id " + chosen.Id + " не проставлена дата");

            }
            // Returns null when there are no agreements or no prefix matches any name.
            return chosen?.Id;
        }


    }
}
