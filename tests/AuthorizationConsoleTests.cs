/*
 * Runs the console service as a child process, waits for its started line, sends three requests
 * over the multicast group, then writes an empty line to its input and checks that it exits with
 * code 0 after logging each decision and its stop.
 */
using System;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Threading.Tasks;
using GarreNix.Communicator;
using UdpAuthorizationService.Core;
using Xunit;

namespace Tests
{
    public class AuthorizationConsoleTests
    {
        [Fact]
        public async Task ConsoleAnswersRequestsAndEndsOnEnter()
        {
            var start = new ProcessStartInfo("dotnet", "UdpAuthorization.Console.dll")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (var console = Process.Start(start))
            {
                // Start logs this line only after subscribing, so waiting for it keeps the
                // requests from going out before the service listens.
                var started = console.StandardOutput.ReadLineAsync();
                Assert.True(started.Wait(TimeSpan.FromSeconds(10)), "the service did not start");
                Assert.Equal("Info: Authorization service started", started.Result);

                var communicator = new Communicator();
                communicator.Listen();
                // Subscribes before publishing and filters by user name; the three asks are
                // awaited one at a time.
                Func<string, string, Task<AuthorizationResponse>> ask = (user, password) =>
                {
                    var answer = CommunicatorTests.Next(communicator.GenerateObservable<AuthorizationResponse>()
                                                                    .Where(response => response.UserName == user));
                    communicator.Publish(new AuthorizationRequest { UserName = user, Password = password });
                    return answer;
                };

                // These assume the users.txt beside the test lists alice with password wonderland
                // and has no entry for nobody.
                Assert.True((await ask("alice", "wonderland")).Granted);
                Assert.False((await ask("alice", "wrong")).Granted);
                Assert.False((await ask("nobody", "wonderland")).Granted);

                console.StandardInput.WriteLine();
                Assert.True(console.WaitForExit(5000), "Enter did not end the service");
                Assert.Equal(0, console.ExitCode);
                Assert.Equal("Info: alice granted\nInfo: alice denied\nInfo: nobody denied\nInfo: Authorization service stopped\n",
                             console.StandardOutput.ReadToEnd());
            }
        }
    }
}
