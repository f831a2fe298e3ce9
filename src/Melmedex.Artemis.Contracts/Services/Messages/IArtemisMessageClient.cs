namespace Melmedex.Artemis.Contracts.Services.Messages
{
    /// <summary>
    /// Base interface for the client callbacks of any hosted service.
    /// </summary>
    public interface IArtemisMessageClient
    {
    }
}
