/*
 * Takes a user name and password as its two arguments, publishes one AuthorizationRequest and
 * prints granted, denied or no answer from the first AuthorizationResponse for that name within
 * five seconds.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using GarreNix.Communicator;
using UdpAuthorizationService.Core;

namespace AuthorizationClient
{
    /// <summary>
    /// Asks the authorization service on the default multicast group: AuthorizationClient USER PASSWORD
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var communicator = new Communicator();
            communicator.Listen();

            // Subscribed before the request is published so a fast reply is not missed; matching
            // is by UserName alone.
            var answer = communicator.GenerateObservable<AuthorizationResponse>()
                                     .FirstAsync(response => response.UserName == args[0])
                                     .Timeout(TimeSpan.FromSeconds(5))
                                     .ToTask();
            communicator.Publish(new AuthorizationRequest {UserName = args[0], Password = args[1]});

            // A timeout faults the task, and Result throws it wrapped in an AggregateException.
            try
            {
                Console.WriteLine(answer.Result.Granted ? "granted" : "denied");
            }
            catch (AggregateException)
            {
                Console.WriteLine("no answer");
            }
        }
    }
}
