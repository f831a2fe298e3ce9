/*
 * Hosts a session hub in process and shows a round trip through it. The hoster gets a base URI
 * (the first argument, or a default), a new client manager, no options and a console logger. The
 * session service is then hosted and the hoster started. A hub client calls Ping, and a published
 * status message is read back from the calls that client received.
 */
using System;
using System.Collections.Generic;
using Melmedex.Artemis.Contracts.Data.Messages;
using Melmedex.Artemis.Contracts.Services.Messages;
using Melmedex.Artemis.Hosting.Messages;
using Melmedex.Artemis.Hosting.SignalR;
using Melmedex.Artemis.Hosting.SignalR.Messages;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.Owin.Logging;

namespace Example
{
    /// <summary>
    /// A small session service.
    /// </summary>
    [HubName("session")]
    public class SessionService : SignalRService<ISessionMessageClient>
    {
        public override bool Ping()
        {
            return true;
        }
    }

    /// <summary>
    /// Writes the hoster's log to the console.
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        public void WriteCritical(string message, Exception error)
        {
            Console.WriteLine($"CRITICAL {message}: {error}");
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var baseUri = args.Length > 0 ? args[0] : "http://localhost:8080/";
            var hoster = new SignalRServiceHoster(baseUri, new ArtemisClientManager(), new Dictionary<string, string>())
            {
                Logger = new ConsoleLogger()
            };
            hoster.HostService<SessionService, ISessionMessageClient>();
            hoster.Start();

            // The client is created before the publish below because a published message only
            // reaches hub clients that already exist when it is sent.
            var client = new HubClient(baseUri, "session");
            Console.WriteLine($"Ping: {client.Invoke("Ping")}");

            new SignalRMessagePublisher(hoster).PublishSessionMessage(new StatusMessage());
            foreach (var call in client.Received)
            {
                // Each received call is printed as the callback name and its first argument.
                Console.WriteLine($"{call.Item1}: {call.Item2[0]}");
            }
            hoster.Dispose();
        }
    }
}
