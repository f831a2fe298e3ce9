using System.Threading.Tasks;

namespace Melmedex.Artemis.Contracts.Services.Messages
{
    /// <summary>
    /// Client callbacks for session messages.
    /// </summary>
    public interface ISessionMessageClient : IArtemisMessageClient
    {
        /// <summary>
        /// Receive a session status message.
        /// </summary>
        /// <param name="message">The message serialized with its type name.</param>
        Task OnSessionMessageReceived(string message);
    }
}
