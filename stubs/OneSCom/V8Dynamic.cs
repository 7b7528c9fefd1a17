// Stand-in for the 1C:Enterprise COM connector and its infobase, for builds and tests here.
// V8Dynamic: base of every object the stand-in hands out. Members are matched without case, as 1C
// matches them; real C# members (needed by callers that go through reflection) come first, then the
// object's own fields and methods.
using System;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace OneSCom
{
    public abstract class V8Dynamic : DynamicObject
    {
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            var property = FindProperty(binder.Name);
            if (property != null)
            {
                result = Unwrap(() => property.GetValue(this));
                return true;
            }
            if (TryGetField(binder.Name, out result))
                return true;
            throw V8Error.Create("Поле объекта не обнаружено (" + binder.Name + ")");
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            var property = FindProperty(binder.Name);
            if (property != null && property.CanWrite)
            {
                Unwrap(() => { property.SetValue(this, value); return null; });
                return true;
            }
            if (TrySetField(binder.Name, value))
                return true;
            throw V8Error.Create("Поле объекта не обнаружено (" + binder.Name + ")");
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            var method = FindMethod(binder.Name, args.Length);
            if (method != null)
            {
                var parameters = method.GetParameters();
                var call = new object[parameters.Length];
                for (int i = 0; i < call.Length; i++)
                    call[i] = i < args.Length ? args[i] : (parameters[i].HasDefaultValue ? parameters[i].DefaultValue : null);
                result = Unwrap(() => method.Invoke(this, call));
                return true;
            }
            if (TryCallMethod(binder.Name, args, out result))
                return true;
            throw V8Error.Create("Метод объекта не обнаружен (" + binder.Name + ")");
        }

        protected virtual bool TryGetField(string name, out object value)
        {
            value = null;
            return false;
        }

        protected virtual bool TrySetField(string name, object value)
        {
            return false;
        }

        protected virtual bool TryCallMethod(string name, object[] args, out object result)
        {
            result = null;
            return false;
        }

        PropertyInfo FindProperty(string name)
        {
            return GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                            .FirstOrDefault(p => p.GetIndexParameters().Length == 0 && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        MethodInfo FindMethod(string name, int argCount)
        {
            return GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                            .Where(m => !m.IsSpecialName && typeof(V8Dynamic).IsAssignableFrom(m.DeclaringType) && m.DeclaringType != typeof(V8Dynamic)
                                        && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))
                            .FirstOrDefault(m => m.GetParameters().Length >= argCount && m.GetParameters().Count(p => !p.HasDefaultValue) <= argCount);
        }

        static object Unwrap(Func<object> action)
        {
            try
            {
                return action();
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }

    /// <summary>Errors of the platform reach COM callers as COMException.</summary>
    public static class V8Error
    {
        public static COMException Create(string message)
        {
            return new COMException(message, unchecked((int)0x80004005));
        }
    }
}
