using System.Collections.Concurrent;

namespace Melmedex.Artemis.Hosting.Messages
{
    /// <summary>
    /// Holds the connected clients by their identifier.
    /// </summary>
    public class ArtemisClientManager
    {
        private readonly ConcurrentDictionary<string, IArtemisClientEntry> _clients =
            new ConcurrentDictionary<string, IArtemisClientEntry>();

        /// <summary>
        /// Find a connected client.
        /// </summary>
        /// <param name="identifier">The client identifier.</param>
        /// <param name="client">The client entry, if found.</param>
        /// <returns>Whether the client was found.</returns>
        public bool TryGetClient(string identifier, out IArtemisClientEntry client)
        {
            // A null identifier throws ArgumentNullException, as ConcurrentDictionary does for a
            // null key.
            return _clients.TryGetValue(identifier, out client);
        }

        /// <summary>
        /// Add a connected client.
        /// </summary>
        /// <param name="client">The client entry.</param>
        public void AddClient(IArtemisClientEntry client)
        {
            // This assigns through the indexer rather than TryAdd, so an entry whose identifier is
            // already present replaces the old one instead of failing.
            _clients[client.Identifier] = client;
        }
    }
}
