using System;
using System.Reflection;

namespace OneSConnector
{
    /// <summary>
    /// Обёртка над COM-объектом с поздним связыванием.
    /// Все вызовы идут через рефлексию; при ошибке 1С в сообщении указывается путь
    /// к объекту ("Сообщение.ТелоСообщения") и текст ошибки платформы.
    /// </summary>
    internal sealed class ComObjectAccessor
    {
        private readonly object _value;
        private readonly string _path;

        private ComObjectAccessor(object value, string path)
        {
            _value = value;
            _path = path;
        }

        /// <summary>Создаёт обёртку над объектом 1С (доступ к его свойствам и методам).</summary>
        public static ComObjectAccessor With(object obj, string name = null)
        {
            if (obj == null)
                throw new ArgumentNullException("obj",
                    name == null ? "COM-объект не задан" : "COM-объект '" + name + "' не задан");

            // The path is never null, so Combine can read its Length without a null check.
            return new ComObjectAccessor(obj, name ?? "");
        }

        /// <summary>Возвращает сырое COM-значение (объект 1С или примитив).</summary>
        public object Value { get { return _value; } }

        /// <summary>Возвращает true, если значение отсутствует (null или DBNull).</summary>
        public bool IsEmpty { get { return _value == null || _value is DBNull; } }

        /// <summary>
        /// Возвращает значение как булево; при несоответствии типа бросает исключение.
        /// </summary>
        public bool AsBool()
        {
            // Only a boxed bool passes. A string such as "true" or a number is rejected, not
            // converted.
            if (_value is bool) return (bool)_value;
            throw new Exception(_path + ": ожидалось булево значение, получено '"
                                + (IsEmpty ? "пусто" : _value.GetType().Name) + "'");
        }

        /// <summary>Возвращает значение как строку или null, если оно отсутствует.</summary>
        public string AsString()
        {
            return IsEmpty ? null : _value.ToString();
        }

        /// <summary>Читает свойство объекта 1С; результат возвращается как аксессор.</summary>
        public ComObjectAccessor Get(string name)
        {
            return new ComObjectAccessor(Invoke(BindingFlags.GetProperty, name, null), Combine(name));
        }

        /// <summary>Записывает свойство объекта 1С; возвращает this для цепочек вызовов.</summary>
        public ComObjectAccessor Set(string name, object value)
        {
            Invoke(BindingFlags.SetProperty, name, new object[] { value });
            return this;
        }

        /// <summary>Вызывает метод объекта 1С, возвращает результат как аксессор.</summary>
        public ComObjectAccessor Call(string name, params object[] args)
        {
            // The path gets "()" so a failure further down a chain, e.g. "Message.Body().Text",
            // shows that this step was a method call.
            return new ComObjectAccessor(Invoke(BindingFlags.InvokeMethod, name, args), Combine(name + "()"));
        }

        /// <summary>Вызывает метод без ожидаемого возвращаемого значения; возвращает this для цепочек.</summary>
        public ComObjectAccessor Do(string name, params object[] args)
        {
            Invoke(BindingFlags.InvokeMethod, name, args);
            return this;
        }

        private string Combine(string name)
        {
            // With an empty root name the first segment has no leading dot: "" + "Body" gives
            // "Body", and "Msg" + "Body" gives "Msg.Body".
            return _path.Length == 0 ? name : _path + "." + name;
        }

        /// <summary>
        /// Every call path goes through here, so an empty wrapper fails with the full member path
        /// instead of a null reference or a COM error with no name.
        /// </summary>
        private object Invoke(BindingFlags kind, string name, object[] args)
        {
            if (IsEmpty)
                throw new Exception(Combine(name) + ": объект пуст");

            try
            {
                // The reflected type of a COM object is the runtime callable wrapper, so
                // InvokeMember dispatches by name through IDispatch at run time and no
                // compile-time binding to the platform's types exists.
                return _value.GetType().InvokeMember(
                    name, kind | BindingFlags.Public | BindingFlags.Instance,
                    null, _value, args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                // Реальная причина скрывается под обёрткой, размотать её.
                throw new Exception(Combine(name) + ": " + ex.InnerException.Message, ex.InnerException);
            }
            catch (Exception ex)
            {
                // Errors raised before the member runs, such as an unknown name, are wrapped here
                // with the same path prefix, so callers see one message format either way.
                throw new Exception(Combine(name) + ": " + ex.Message, ex);
            }
        }
    }
}
