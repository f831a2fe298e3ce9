/*
 * Tests SignalRServiceHoster through in-process hub calls. Each test gets a fresh client manager,
 * recording logger, two hub clients and a started hoster for the two test hubs, and the hoster is
 * disposed after the test. Hub methods are called through HubClient.Invoke, with every argument
 * given as raw JSON text. Published messages are read back from each client's Received list. The
 * checks cover how hosted services are built, a repeated Start, argument conversion and its logged
 * failure, caller entries, the client service context, publishing per hub and disposal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Artemis.Contracts.Data.Messages;
using Melmedex.Artemis.Contracts.Services.Messages;
using Melmedex.Artemis.Hosting.Messages;
using Melmedex.Artemis.Hosting.SignalR.Messages;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.Owin.Logging;
using Newtonsoft.Json;
using Xunit;

namespace Melmedex.Artemis.Hosting.SignalR.Tests
{
    [HubName("testSession")]
    public class SessionService : SignalRService<ISessionMessageClient>
    {
        public SessionService(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override bool Ping()
        {
            return true;
        }

        /// <summary>
        /// Returns the hub instance itself, so a test can inspect how the hoster built it.
        /// </summary>
        public SessionService Self()
        {
            return this;
        }

        /// <summary>
        /// Returns the hoster's entry for the client making this call, looked up through this hub.
        /// </summary>
        public SignalRClientEntry Caller()
        {
            return Host.GetCurrentClientEntry(this);
        }

        public int Twice(int value)
        {
            return 2 * value;
        }

        public StatusMessage Echo(StatusMessage message)
        {
            return message;
        }
    }

    [HubName("testSimulation")]
    public class SimulationService : SignalRService<ISimulationMessageClient>
    {
        public override bool Ping()
        {
            return true;
        }
    }

    /// <summary>
    /// Keeps only the exception of each critical entry, so a test can check that the logged error
    /// is the same object that was thrown.
    /// </summary>
    public class RecordingLogger : ILogger
    {
        public List<Exception> Critical { get; } = new List<Exception>();

        public void WriteCritical(string message, Exception error)
        {
            Critical.Add(error);
        }
    }

    /// <summary>
    /// The hoster registers with SignalR's global host, so these tests share one class and never run in parallel.
    /// </summary>
    public class SignalRServiceHosterTests : IDisposable
    {
        private const string BaseUri = "http://localhost:8080/";
        private readonly ArtemisClientManager _clientManager = new ArtemisClientManager();
        private readonly RecordingLogger _logger = new RecordingLogger();
        private readonly SignalRServiceHoster _hoster;
        /// <summary>
        /// Each test instance adds two more clients to HubClient's static Connected list. The
        /// earlier ones stay there, but the asserts read only these two clients.
        /// </summary>
        private readonly HubClient _session = new HubClient(BaseUri, "testSession");
        private readonly HubClient _simulation = new HubClient(BaseUri, "testSimulation");

        public SignalRServiceHosterTests()
        {
            _hoster = new SignalRServiceHoster(BaseUri, _clientManager, new Dictionary<string, string>()) { Logger = _logger };
            // The "args" value reaches the SessionService constructor as Name, as
            // HostedServiceIsMadeWithArgsAndHost expects.
            _hoster.HostService<SessionService, ISessionMessageClient>("args");
            _hoster.HostService<SimulationService, ISimulationMessageClient>();
            _hoster.Start();
        }

        public void Dispose()
        {
            _hoster.Dispose();
        }

        [Fact]
        public void HostedServiceIsMadeWithArgsAndHost()
        {
            var service = (SessionService)_session.Invoke("Self");
            Assert.Equal("args", service.Name);
            Assert.Same(_hoster, service.Host);
        }

        [Fact]
        public void SecondStartChangesNothing()
        {
            _hoster.Start();
            Assert.Equal(true, _session.Invoke("Ping"));
        }

        [Fact]
        public void ArgumentsAreConvertedOrReadWithTheirType()
        {
            // The JSON text "21" is converted to the int parameter 21, so the result is 42.
            Assert.Equal(42, _session.Invoke("Twice", "21"));
            // The $type in the JSON names StatusMessage, which matches the parameter type, so a
            // StatusMessage is read and echoed.
            Assert.IsType<StatusMessage>(_session.Invoke("Echo", JsonOf(typeof(StatusMessage))));
            Assert.Null(_session.Invoke("Echo", "null"));
            Assert.Empty(_logger.Critical);
        }

        [Fact]
        public void DtoOfTheWrongTypeIsLoggedAndThrown()
        {
            // The JSON names OperationMessage where a StatusMessage is expected. The resulting
            // Json.NET error must be both logged once and thrown, as the same object.
            var error = Assert.Throws<JsonSerializationException>(() => _session.Invoke("Echo", JsonOf(typeof(OperationMessage))));
            Assert.StartsWith("Type specified in JSON", error.Message);
            Assert.Same(error, _logger.Critical.Single());
        }

        [Fact]
        public void CallerEntryIsAddedOnceAndFoundAgain()
        {
            var first = (SignalRClientEntry)_session.Invoke("Caller");
            Assert.Equal(_session.ConnectionId, first.Identifier);
            // A second call from the same connection gets the same entry rather than a new one.
            Assert.Same(first, _session.Invoke("Caller"));
            Assert.True(_clientManager.TryGetClient(_session.ConnectionId, out var entry));
            Assert.Same(first, entry);
        }

        [Fact]
        public void ClientServiceContextIsNullForUnservedClient()
        {
            // Called outside any hub method, with the base callback interface, which no service
            // was hosted with; null is expected.
            Assert.Null(_hoster.GetClientServiceContext<IArtemisMessageClient>());
        }

        [Fact]
        public void MessagesReachTheClientsOfTheirHub()
        {
            var publisher = new SignalRMessagePublisher(_hoster);
            publisher.PublishSessionMessage(new StatusMessage());
            publisher.PublishSimulationMessage(new StatusMessage());
            publisher.PublishOperationMessage(new OperationMessage());

            // Each client gets only its own hub's callbacks, each carrying one argument. Because
            // the messages have no members, each argument is the same $type-only JSON that JsonOf
            // builds.
            Assert.Equal(new[] { "OnSessionMessageReceived:" + JsonOf(typeof(StatusMessage)) }, Calls(_session));
            Assert.Equal(new[]
            {
                "OnSimulationMessageReceived:" + JsonOf(typeof(StatusMessage)),
                "OnOperationMessageReceived:" + JsonOf(typeof(OperationMessage))
            }, Calls(_simulation));
        }

        [Fact]
        public void DisposedHosterIsNoLongerReached()
        {
            // xUnit still calls the class Dispose afterwards, so the hoster is disposed twice in
            // this test.
            _hoster.Dispose();
            Assert.Throws<InvalidOperationException>(() => _session.Invoke("Ping"));
        }

        private static string JsonOf(Type type)
        {
            // For StatusMessage this gives
            // {"$type":"Melmedex.Artemis.Contracts.Data.Messages.StatusMessage, X}, where X is the
            // simple name of the type's assembly.
            return $"{{\"$type\":\"{type.FullName}, {type.Assembly.GetName().Name}\"}}";
        }

        private static IEnumerable<string> Calls(HubClient client)
        {
            // Single makes the comparison fail if any call carried other than exactly one
            // argument.
            return client.Received.Select(call => $"{call.Item1}:{call.Item2.Single()}");
        }
    }
}
