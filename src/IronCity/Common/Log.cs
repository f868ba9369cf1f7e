/*
 * Writes log lines to the console as a millisecond timestamp, the level in brackets and the
 * message. LogInformation runs its arguments through string.Format first.
 */
using System;

namespace IronCity.Common
{
    public static class Log
    {
        public static void LogError(string message)
        {
            Write("Error", message);
        }

        public static void LogInformation(string format, params object[] args)
        {
            Write("Information", string.Format(format, args));
        }

        static void Write(string level, string message)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, message);
        }
    }
}
