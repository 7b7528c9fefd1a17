// Stand-in for the 1C:Enterprise COM connector and its infobase, for builds and tests here.
// Universal values made by NewObject: Массив, Структура, Соответствие, СписокЗначений, ЗаписьJSON.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OneSCom
{
    public class V8Array : V8Dynamic, IEnumerable
    {
        internal List<object> Items { get; } = new List<object>();

        public void Добавить(object value) => Items.Add(value);

        public int Количество() => Items.Count;

        public object Получить(object index) => Items[Convert.ToInt32(index)];

        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
    }

    /// <summary>Структура: keys are matched without case and read as attributes.</summary>
    public class V8Structure : V8Dynamic
    {
        /// <summary>
        /// The platform's Структура can be walked with Для Каждого as КлючИЗначение pairs, while
        /// this stub gives no enumeration.
        /// </summary>
        internal readonly List<KeyValuePair<string, object>> Pairs = new List<KeyValuePair<string, object>>();

        public void Вставить(object key, object value = null) => Set(Convert.ToString(key), value);

        public int Количество() => Pairs.Count;

        /// <summary>
        /// The platform's Свойство also takes a second argument that receives the found value,
        /// while this stub takes only the key.
        /// </summary>
        public bool Свойство(object key) => Pairs.Any(p => p.Key.Equals(Convert.ToString(key), StringComparison.OrdinalIgnoreCase));

        internal object Get(string key)
        {
            var index = Pairs.FindIndex(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (index < 0) throw V8Error.Create("Поле объекта не обнаружено (" + key + ")");
            return Pairs[index].Value;
        }

        internal void Set(string key, object value)
        {
            var index = Pairs.FindIndex(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (index < 0) Pairs.Add(new KeyValuePair<string, object>(key, value));
            else Pairs[index] = new KeyValuePair<string, object>(Pairs[index].Key, value);
        }

        protected override bool TryGetField(string name, out object value)
        {
            value = Get(name);
            return true;
        }

        protected override bool TrySetField(string name, object value)
        {
            Get(name);
            Set(name, value);
            return true;
        }
    }

    /// <summary>Соответствие: any key, kept in insertion order.</summary>
    public sealed class V8Map : V8Dynamic
    {
        /// <summary>
        /// The platform's Соответствие can be walked with Для Каждого as КлючИЗначение pairs, while
        /// this stub gives no enumeration.
        /// </summary>
        internal readonly List<KeyValuePair<object, object>> Pairs = new List<KeyValuePair<object, object>>();

        public void Вставить(object key, object value = null)
        {
            var index = Pairs.FindIndex(p => Equals(p.Key, key));
            if (index < 0) Pairs.Add(new KeyValuePair<object, object>(key, value));
            else Pairs[index] = new KeyValuePair<object, object>(key, value);
        }

        public object Получить(object key) => Pairs.FirstOrDefault(p => Equals(p.Key, key)).Value;

        public int Количество() => Pairs.Count;
    }

    public sealed class V8ValueList : V8Dynamic, IEnumerable
    {
        readonly List<V8Structure> items = new List<V8Structure>();

        public V8Structure Добавить(object value = null, object presentation = null)
        {
            var item = new V8Structure();
            item.Вставить("Значение", value);
            item.Вставить("Представление", presentation ?? "");
            items.Add(item);
            return item;
        }

        public int Количество() => items.Count;

        public IEnumerator GetEnumerator() => items.ToList().GetEnumerator();
    }

    /// <summary>ЗаписьJSON into a string: УстановитьСтроку(), ЗаписатьJSON(writer, value), Закрыть() → the text.</summary>
    public sealed class V8JsonWriter : V8Dynamic
    {
        JToken written;
        bool open;

        public void УстановитьСтроку(object parameters = null)
        {
            open = true;
            written = null;
        }

        internal void Write(object value)
        {
            if (!open) throw V8Error.Create("Запись JSON не открыта");
            written = ToJson(value);
        }

        public string Закрыть()
        {
            open = false;
            return written?.ToString(Formatting.Indented) ?? "";
        }

        static JToken ToJson(object value)
        {
            switch (value)
            {
                case null: return JValue.CreateNull();
                case V8Map map:
                    var obj = new JObject();
                    foreach (var pair in map.Pairs) obj[Convert.ToString(pair.Key, CultureInfo.InvariantCulture)] = ToJson(pair.Value);
                    return obj;
                case V8Structure structure:
                    var sobj = new JObject();
                    foreach (var pair in structure.Pairs) sobj[pair.Key] = ToJson(pair.Value);
                    return sobj;
                case V8Array array: return new JArray(array.Items.Select(ToJson));
                case string s: return s;
                case bool b: return b;
                case DateTime d: return d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                case int i: return i;
                case decimal m: return m;
                case double f: return f;
                default: throw V8Error.Create("Передано значение недопустимого типа для записи JSON: " + value.GetType().Name);
            }
        }
    }
}
