using System;

namespace Melmedex.Artemis.Hosting.Messages
{
    /// <summary>
    /// Handler for a failure to publish to a client.
    /// </summary>
    /// <param name="client">The client that could not be reached.</param>
    /// <param name="exception">The failure.</param>
    public delegate void PublishExceptionDelegate(IArtemisClientEntry client, Exception exception);
}
