using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Melmedex.Artemis.Contracts.Services.Messages;
using Melmedex.Artemis.Hosting.Services;
using Melmedex.Artemis.Hosting.SignalR.Messages;

namespace Melmedex.Artemis.Hosting.SignalR
{
    /// <summary>
    /// Base class for any hosted SignalR service.
    /// </summary>
    public abstract class SignalRService<TClient> : Hub<TClient>, IArtemisServiceImplementation 
        where TClient : class, IArtemisMessageClient
    {
        /// <summary>
        /// The owning host.
        /// Be sure to set this value when instantiating this type.
        /// </summary>
        public SignalRServiceHoster Host { get; internal set; }

        /// <summary>
        /// Check server status.
        /// </summary>
        /// <returns></returns>
        public abstract bool Ping();
    }
}
