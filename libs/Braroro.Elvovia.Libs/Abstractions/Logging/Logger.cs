/*
 * Prints log messages to standard output with one WriteLine each. Each line starts with the local
 * time to the millisecond and a level name: DEBUG, WARN or ERROR. The exception overloads put the
 * exception's text after the message, separated by a space.
 */
using System;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Logging
{
    /// <summary>
    /// Writes timestamped log lines to the standard output.
    /// </summary>
    public static class Logger
    {
        public static void Debug(string message) => Write("DEBUG", message);

        public static void Warn(string message) => Write("WARN", message);

        public static void Warn(Exception exception, string message) => Write("WARN", $"{message} {exception}");

        public static void Error(string message) => Write("ERROR", message);

        public static void Error(Exception exception, string message) => Write("ERROR", $"{message} {exception}");

        private static void Write(string level, string message)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}");
        }
    }
}
