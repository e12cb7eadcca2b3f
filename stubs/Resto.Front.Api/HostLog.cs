// Stand-in for the host's plug-in API: the host's log, written line by line to the console.
using System;

namespace Resto.Front.Api
{
    public sealed class HostLog
    {
        public void Info(string message) => Write("INFO", message);

        public void Warn(string message) => Write("WARN", message);

        public void Error(string message, Exception exception) =>
            Write("ERROR", exception == null ? message : message + " [" + exception.GetType().FullName + "]");

        private static void Write(string level, string message) =>
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}");
    }
}
