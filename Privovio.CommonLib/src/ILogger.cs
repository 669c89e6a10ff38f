/*
 * Logging contract for plain messages and for exceptions.
 */
using System;

namespace Privovio.CommonLib
{
    public interface ILogger
    {
        void Log(string message);
        void LogException(Exception ex);
        void LogException(Exception ex, string message);
    }
}
