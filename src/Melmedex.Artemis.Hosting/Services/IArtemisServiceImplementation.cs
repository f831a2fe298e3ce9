namespace Melmedex.Artemis.Hosting.Services
{
    /// <summary>
    /// Marker for any hosted service implementation.
    /// </summary>
    public interface IArtemisServiceImplementation
    {
    }
}
