/*
 * Console host: registers a console logger, runs an authorization manager until Enter is pressed,
 * then stops it, logging any failure before rethrowing.
 */
using System;
using UdpAuthorizationService.Core;
using UdpAuthorizationService.Core.Logging;

namespace UdpAuthorization.Console
{
    class Program
    {
        static void Main(string[] args)
        {
            LoggingFacade.RegisterLogger<ConsoleLogger>();

            try
            {
                AuthorizationManager manager = new AuthorizationManager();
                manager.Start();
                // Blocks the main thread; the manager keeps running until a line is entered.
                System.Console.ReadLine();
                manager.Stop();
            }
            catch (Exception e)
            {
                LoggingFacade.Logger.Log(new LogEvent(Severity.Error, "Execution error: " + e.Message));
                System.Console.ReadLine();
                // Rethrows with the original stack trace, after a pause so the logged error can be
                // read.
                throw;
            }

        }
    }
}
