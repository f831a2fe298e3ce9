namespace Melmedex.Artemis.Contracts.Data.Messages
{
    /// <summary>
    /// A status message published to the clients.
    /// </summary>
    public class StatusMessage
    {
    }
}
