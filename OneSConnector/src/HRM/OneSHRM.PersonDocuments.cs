/*
 * Scans the ДокументыФизическихЛиц register and keeps rows whose
 * ЯвляетсяДокументомУдостоверяющимЛичность flag is set and whose ДатаВыдачи is not after now. It
 * returns one document per SNILS, the one issued most recently.
 */
using Connector.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OneSConnector.HRM
{
    public static partial class OneSHRM
    {
        public static IDictionary<string, PersonDocument> GetPersonDocuments (IOneSConnection connection, DateTime now)
        {
            var rows = new List<PersonDocument>();
            var docs = connection.Connection.РегистрыСведений.ДокументыФизическихЛиц.Выбрать();
            // The cursor starts before the first record, so Следующий must be called before
            // reading fields.
            while (docs.Следующий() == true)
            {
                var issueDate = (DateTime)docs.ДатаВыдачи;
                if ((bool)docs.ЯвляетсяДокументомУдостоверяющимЛичность && issueDate <= now)
                {
                    rows.Add(new PersonDocument()
                    {
                        SNILS = docs.Физлицо.СтраховойНомерПФР,
                        Series = docs.Серия,
                        Number = docs.Номер,
                        IssueDate = issueDate,
                        ExpirationDate = (DateTime?)docs.СрокДействия,
                        IssueAuthority = docs.КемВыдан,
                        IssueAuthorityCode = docs.КодПодразделения
                    });
                }
            }
            // If two documents share a SNILS, the later IssueDate wins. On equal dates, the stable
            // sort keeps whichever was read first.
            return rows.GroupBy(pd => pd.SNILS).Select(g => g.OrderByDescending(x => x.IssueDate).First()).ToDictionary(x => x.SNILS, x => x);
        }
    }
}
