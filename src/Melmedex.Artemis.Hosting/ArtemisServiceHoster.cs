using System;
using System.Collections.Generic;
using Melmedex.Artemis.Hosting.Messages;

namespace Melmedex.Artemis.Hosting
{
    /// <summary>
    /// Base class for any service hoster.
    /// </summary>
    public abstract class ArtemisServiceHoster : IDisposable
    {
        /// <summary>
        /// The base URI the services are hosted at.
        /// </summary>
        public string BaseUri { get; }

        /// <summary>
        /// The manager of the connected clients.
        /// </summary>
        public ArtemisClientManager ClientManager { get; }

        /// <summary>
        /// The hosting options.
        /// </summary>
        public IReadOnlyDictionary<string, string> Options { get; }

        /// <summary>
        /// Construct new instance of <see cref="ArtemisServiceHoster"/>.
        /// </summary>
        /// <param name="baseUri">The base URI.</param>
        /// <param name="clientManager">The client manager.</param>
        /// <param name="options">The hosting options.</param>
        protected ArtemisServiceHoster(string baseUri, ArtemisClientManager clientManager, IReadOnlyDictionary<string, string> options)
        {
            // The arguments are kept as given, without null checks; options is not copied, so
            // later changes by the caller show through Options.
            BaseUri = baseUri;
            ClientManager = clientManager;
            Options = options;
        }

        /// <summary>
        /// Stop hosting the services.
        /// </summary>
        public abstract void Dispose();
    }
}
