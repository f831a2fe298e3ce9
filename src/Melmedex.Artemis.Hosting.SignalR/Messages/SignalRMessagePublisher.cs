/*
 * Broadcasts session, simulation and operation messages to every connected SignalR client as JSON
 * that carries type names. Each call asks the host for the hub context mapped to a client callback
 * interface by HostService, invokes the client method on all clients and blocks until the send
 * completes; the interface must be hosted first, or the lookup returns null.
 */
using Melmedex.Artemis.Contracts.Data.Messages;
using Melmedex.Artemis.Contracts.Services.Messages;
using Melmedex.Artemis.Hosting.Messages;
using Newtonsoft.Json;

namespace Melmedex.Artemis.Hosting.SignalR.Messages
{
    /// <inheritdoc />
    public class SignalRMessagePublisher : IArtemisMessagePublisher
    {
        private readonly SignalRServiceHoster _host;

        /// <summary>
        /// The serializer settings required to serialize typed objects
        /// </summary>
        private static readonly JsonSerializerSettings _serializerSettings =
            new JsonSerializerSettings {TypeNameHandling = TypeNameHandling.Objects};

        /// <summary>
        /// One lock shared by all three publish methods, so only one broadcast runs at a time.
        /// </summary>
        private readonly object _lock = new object();

        public SignalRMessagePublisher(SignalRServiceHoster host)
        {
            _host = host;
        }

        /// <inheritdoc />
        public void PublishSessionMessage(StatusMessage message)
        {
            lock (_lock)
            {
                var context = _host.GetClientServiceContext<ISessionMessageClient>();
                context.Clients.All.OnSessionMessageReceived(JsonConvert.SerializeObject(message, _serializerSettings)).Wait();
            }
        }

        /// <inheritdoc />
        public void PublishSimulationMessage(StatusMessage message)
        {
            lock (_lock)
            {
                var context = _host.GetClientServiceContext<ISimulationMessageClient>();
                context.Clients.All.OnSimulationMessageReceived(JsonConvert.SerializeObject(message, _serializerSettings)).Wait();
            }
        }

        /// <inheritdoc />
        public void PublishOperationMessage(OperationMessage message)
        {
            lock (_lock)
            {
                // Operation messages use the simulation client's hub, so they reach that hub's
                // clients.
                var context = _host.GetClientServiceContext<ISimulationMessageClient>();
                context.Clients.All.OnOperationMessageReceived(JsonConvert.SerializeObject(message, _serializerSettings)).Wait();
            }
        }
    }
}
