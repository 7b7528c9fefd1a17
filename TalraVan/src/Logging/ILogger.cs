/*
 * Logging interface. Info takes a message; Error takes a message, an exception or both; some
 * overloads add an int descriptor.
 */
using System;

namespace TalraVan.Logging
{
    public interface ILogger
    {
        void Info(string message);
        void Info(string message, int descriptor);

        void Error(string message);
        void Error(string message, int descriptor);
        void Error(Exception exception);
        void Error(Exception exception, string message);
        void Error(Exception exception, string message, int descriptor);
    }
}
