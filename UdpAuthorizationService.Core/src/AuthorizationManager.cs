/*
 * Grants or denies user name and password pairs sent over the multicast group: Start loads
 * users.txt into a dictionary, subscribes to AuthorizationRequest messages and answers each with
 * an AuthorizationResponse after logging the decision, and Stop disposes that subscription.
 */
using System;
using System.IO;
using System.Linq;
using GarreNix.Communicator;
using UdpAuthorizationService.Core.Logging;

namespace UdpAuthorizationService.Core
{
    /// <summary>
    /// Answers each AuthorizationRequest on the default multicast group with an AuthorizationResponse.
    /// </summary>
    public class AuthorizationManager
    {
        private IDisposable _subscription;

        public void Start()
        {
            // Each line splits at its first colon only, so "alice:a:b" gives user alice with
            // password "a:b"; a line without a colon or a repeated name throws here, before Start
            // listens.
            var users = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "users.txt"))
                            .Select(line => line.Split(new[] {':'}, 2))
                            .ToDictionary(user => user[0], user => user[1]);

            var communicator = new Communicator();
            communicator.Listen();

            _subscription = communicator.GenerateObservable<AuthorizationRequest>().Subscribe(request =>
                {
                    string password;
                    // Granted only for a listed name whose password matches exactly, by ordinal,
                    // case-sensitive comparison.
                    var granted = users.TryGetValue(request.UserName, out password) && password == request.Password;

                    LoggingFacade.Logger.Log(new LogEvent(Severity.Info,
                                                          request.UserName + (granted ? " granted" : " denied")));
                    communicator.Publish(new AuthorizationResponse {UserName = request.UserName, Granted = granted});
                });

            LoggingFacade.Logger.Log(new LogEvent(Severity.Info, "Authorization service started"));
        }

        public void Stop()
        {
            // Needs Start first, as _subscription stays null until then.
            _subscription.Dispose();
            LoggingFacade.Logger.Log(new LogEvent(Severity.Info, "Authorization service stopped"));
        }
    }
}
