using System.Threading.Tasks;

namespace Melmedex.Artemis.Contracts.Services.Messages
{
    /// <summary>
    /// Client callbacks for simulation and operation messages.
    /// </summary>
    public interface ISimulationMessageClient : IArtemisMessageClient
    {
        /// <summary>
        /// Receive a simulation status message.
        /// </summary>
        /// <param name="message">The message serialized with its type name.</param>
        Task OnSimulationMessageReceived(string message);

        /// <summary>
        /// Receive an operation message.
        /// </summary>
        /// <param name="message">The message serialized with its type name.</param>
        Task OnOperationMessageReceived(string message);
    }
}
