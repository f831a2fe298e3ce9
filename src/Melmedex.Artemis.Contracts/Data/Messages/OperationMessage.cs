namespace Melmedex.Artemis.Contracts.Data.Messages
{
    /// <summary>
    /// An operation message published to the simulation clients.
    /// </summary>
    public class OperationMessage
    {
    }
}
