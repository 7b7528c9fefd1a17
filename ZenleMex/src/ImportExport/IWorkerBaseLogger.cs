/*
 * Declares a logging contract with message and format-string overloads for plain, error and
 * warning entries.
 */
namespace ZenleMex.ImportExport
{
    public interface IWorkerBaseLogger
    {
        void Log(string message);

        void Log(string format, params object[] obj);

        void LogError(string message);

        void LogError(string format, params object[] obj);

        void LogWarning(string message);

        void LogWarning(string format, params object[] obj);
    }
}
