using Melmedex.Artemis.Contracts.Data.Messages;

namespace Melmedex.Artemis.Hosting.Messages
{
    /// <summary>
    /// Publishes messages to the clients of the hosted services.
    /// </summary>
    public interface IArtemisMessagePublisher
    {
        /// <summary>
        /// Publish a status message to the session clients.
        /// </summary>
        void PublishSessionMessage(StatusMessage message);

        /// <summary>
        /// Publish a status message to the simulation clients.
        /// </summary>
        void PublishSimulationMessage(StatusMessage message);

        /// <summary>
        /// Publish an operation message to the simulation clients.
        /// </summary>
        void PublishOperationMessage(OperationMessage message);
    }
}
