// Stand-in for the 1C:Enterprise COM connector and its infobase, for builds and tests here.
// V8COMConnector.Connect opens an infobase (File='path' → a JSON data file, or a folder holding
// 1Cv8.json) and returns V8Connection, the global context the callers use late-bound.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace OneSCom
{
    /// <summary>Base of the COMConnector coclasses: the object whose Connect opens an infobase.</summary>
    public class V8COMConnector
    {
        public const string DataFileName = "1Cv8.json";

        public object Connect(string connectString)
        {
            var parameters = Regex.Matches(connectString ?? "", "(\\w+)\\s*=\\s*(?:'((?:[^']|'')*)'|\"((?:[^\"]|\"\")*)\"|([^;]*))\\s*;?")
                                  .Cast<Match>()
                                  .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Success ? m.Groups[2].Value.Replace("''", "'") : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value.Trim(), StringComparer.OrdinalIgnoreCase);
            // Any Srvr parameter fails here, while the real connector opens a client-server
            // infobase named by Srvr and Ref.
            if (parameters.TryGetValue("Srvr", out var server))
                throw new COMException("Сервер 1С:Предприятия не обнаружен: '" + server + "'", unchecked((int)0x80004005));
            if (!parameters.TryGetValue("File", out var path) || string.IsNullOrWhiteSpace(path))
                throw new COMException("Неверные параметры соединения с информационной базой", unchecked((int)0x80004005));
            // File may name a JSON data file or a folder holding 1Cv8.json, whereas the real
            // connector expects File to name the folder of a file infobase holding 1Cv8.1CD.
            var dataFile = Directory.Exists(path) ? Path.Combine(path, DataFileName) : path;
            if (!File.Exists(dataFile))
                throw new COMException("Информационная база не обнаружена: '" + path + "'", unchecked((int)0x80004005));
            return new V8Connection(InfoBase.Open(dataFile));
        }
    }

    /// <summary>
    /// Where Windows would ask the registry, the stand-in answers for itself: the connector ProgIDs it
    /// serves, and the coclass carrying a CLSID. On Windows the real lookups are used.
    /// </summary>
    public static class ComRegistry
    {
        static readonly string[] ServedProgIds = { "V85.COMConnector", "V83.COMConnector" };

        public static Type GetTypeFromProgID(string progId)
        {
            try
            {
                return Type.GetTypeFromProgID(progId);
            }
            catch (NotImplementedException)
            {
                return ServedProgIds.Contains(progId, StringComparer.OrdinalIgnoreCase) ? typeof(V8COMConnector) : null;
            }
        }

        public static Type GetTypeFromCLSID(Guid clsid)
        {
            try
            {
                return Marshal.GetTypeFromCLSID(clsid);
            }
            catch (PlatformNotSupportedException)
            {
                return AppDomain.CurrentDomain.GetAssemblies().SelectMany(SafeTypes)
                                .FirstOrDefault(t => t.IsClass && typeof(V8COMConnector).IsAssignableFrom(t) && t.GUID == clsid && t.IsDefined(typeof(GuidAttribute), false));
            }
        }

        static IEnumerable<Type> SafeTypes(System.Reflection.Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch { return Type.EmptyTypes; }
        }
    }

    /// <summary>The global context of a connected infobase.</summary>
    public sealed class V8Connection : V8Dynamic
    {
        readonly InfoBase infoBase;
        readonly Dictionary<string, object> tempStorage = new Dictionary<string, object>();

        internal V8Connection(InfoBase infoBase)
        {
            this.infoBase = infoBase;
            Справочники = new V8Catalogs(infoBase);
            Документы = new V8Documents(infoBase);
            Перечисления = new V8Enums(infoBase);
            ПланыСчетов = new V8Managers(infoBase, "ПланыСчетов");
            РегистрыСведений = new V8Managers(infoBase, "РегистрыСведений");
            Метаданные = new V8Metadata();
            УправлениеПечатью = new V8PrintManagement();
            УправлениеКонтактнойИнформацией = new V8ContactInfoModule(infoBase);
            ТипФайлаТабличногоДокумента = new V8SpreadsheetFileTypes();
            КонтрагентыФормы = new V8ContractorsModule(infoBase, this);
            ОстаткиОтпусков = new V8VacationModule(infoBase);
            ИнтерфейсДокументовЭДО = new V8EdoModule(infoBase);
        }

        public object Справочники { get; }
        public object Документы { get; }
        public object Перечисления { get; }
        public object ПланыСчетов { get; }
        public object РегистрыСведений { get; }
        public object Метаданные { get; }
        public object УправлениеПечатью { get; }
        public object УправлениеКонтактнойИнформацией { get; }
        public object ТипФайлаТабличногоДокумента { get; }
        public object КонтрагентыФормы { get; }
        public object ОстаткиОтпусков { get; }
        public object ИнтерфейсДокументовЭДО { get; }

        public object NewObject(object typeName)
        {
            switch (Convert.ToString(typeName).ToLowerInvariant())
            {
                case "массив": case "array": return new V8Array();
                case "структура": case "structure": return new V8Structure();
                case "соответствие": case "map": return new V8Map();
                case "списокзначений": case "valuelist": return new V8ValueList();
                case "записьjson": case "jsonwriter": return new V8JsonWriter();
                // Only these five types can be created here; the real NewObject also creates the
                // platform's other types, such as ТаблицаЗначений, which fail here with this
                // error.
                default: throw V8Error.Create("Тип не определен (" + typeName + ")");
            }
        }

        public string XMLСтрока(object value)
        {
            switch (value)
            {
                case null: return "";
                case V8Ref r: return (r.Record?.Id ?? Guid.Empty).ToString();
                case V8EnumValue e: return e.Имя;
                case V8Uuid u: return u.ToString();
                case bool b: return b ? "true" : "false";
                case DateTime d: return d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                case string s: return s;
                case V8Binary bin: return Convert.ToBase64String(bin.Data);
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public string Base64Строка(object value)
        {
            if (value is V8Binary binary) return Convert.ToBase64String(binary.Data);
            throw V8Error.Create("Недопустимое значение параметра (Base64Строка)");
        }

        public string Строка(object value) => value is DateTime d ? d.ToString("dd.MM.yyyy H:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

        public V8Uuid УникальныйИдентификатор(object reference)
        {
            if (reference is V8Ref r) return r.УникальныйИдентификатор();
            return new V8Uuid(Guid.NewGuid());
        }

        public void ЗаписатьJSON(object writer, object value) => ((V8JsonWriter)writer).Write(value);

        public object ПолучитьИзВременногоХранилища(object address) => tempStorage.TryGetValue(Convert.ToString(address), out var value) ? value : null;

        public void УдалитьИзВременногоХранилища(object address) => tempStorage.Remove(Convert.ToString(address));

        internal string PutToTempStorage(object value)
        {
            var address = "e1cib/tempstorage/" + Guid.NewGuid();
            tempStorage[address] = value;
            return address;
        }
    }
}
