using System;
using LorlerexApiClient;
using ZenleMex.Api.Exceptions;

namespace ZenleMex.Api.Extensions
{
    public static partial class FormFieldExtensions
    {
        /// <summary>
        /// Reads the value of a field of the expected class T; a field of another class raises
        /// FieldTypeMismatchException naming T.
        /// </summary>
        static TOut GetFieldValueInternal<T, TOut>(this FormField fieldValue, Func<T, TOut> getValue)
        {
            if (fieldValue == null) throw new ArgumentNullException(nameof(fieldValue));
            if (fieldValue is T typed)
                return getValue(typed);
            throw FieldTypeMismatchException.BuildForField(fieldValue, typeof(T).Name);
        }
    }
}
