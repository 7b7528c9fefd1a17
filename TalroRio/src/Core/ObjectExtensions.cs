using System;

namespace TalroRio.Core.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Runs an action on the object and returns the same object, for use inside initializers.
        /// </summary>
        public static T Also<T>(this T obj, Action<T> action)
        {
            action?.Invoke(obj);
            return obj;
        }
    }
}
