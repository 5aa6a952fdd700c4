/*
 * One process-wide logger: RegisterLogger stores a new instance of the given type in
 * LoggingFacade.Logger, and callers pass LogEvents to it; ConsoleLogger prints each as the
 * severity name, a colon and the message, such as "Info: alice granted".
 */
using System;

namespace UdpAuthorizationService.Core.Logging
{
    public enum Severity
    {
        Info,
        Error
    }

    public class LogEvent
    {
        public LogEvent(Severity severity, string message)
        {
            Severity = severity;
            Message = message;
        }

        public Severity Severity { get; private set; }

        public string Message { get; private set; }
    }

    public interface ILogger
    {
        void Log(LogEvent logEvent);
    }

    public class ConsoleLogger : ILogger
    {
        public void Log(LogEvent logEvent)
        {
            Console.WriteLine(logEvent.Severity + ": " + logEvent.Message);
        }
    }

    public static class LoggingFacade
    {
        /// <summary>
        /// Null until RegisterLogger runs, so logging earlier throws; registering again replaces
        /// the logger.
        /// </summary>
        public static ILogger Logger { get; private set; }

        public static void RegisterLogger<T>() where T : ILogger, new()
        {
            Logger = new T();
        }
    }
}
