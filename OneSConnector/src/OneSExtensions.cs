/*
 * Null and emptiness checks for dynamic reference objects.
 */
namespace OneSConnector
{
    internal static class OneSExtensions
    {
        internal static bool IsEmptyRef(dynamic refObject)
        {
            dynamic value = refObject == null;
            // Null counts as empty; otherwise the object's own Пустая() must return true.
            return value || refObject.Пустая() == true;
        }

        internal static bool IsNullRef(dynamic refObject)
        {
            return refObject == null;
        }
    }
}
