namespace Melmedex.Artemis.Hosting.Messages
{
    /// <summary>
    /// A connected client.
    /// </summary>
    public interface IArtemisClientEntry
    {
        /// <summary>
        /// The client identifier.
        /// </summary>
        string Identifier { get; }

        /// <summary>
        /// Raised when publishing to this client fails.
        /// </summary>
        event PublishExceptionDelegate OnPublishException;
    }
}
