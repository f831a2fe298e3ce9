using System;
using Melmedex.Artemis.Hosting.Messages;

namespace Melmedex.Artemis.Hosting.SignalR.Messages
{
    /// <summary>
    /// SignalR client entry
    /// </summary>
    /// <remarks>
    /// We use the connection ID as client token
    /// </remarks>
    public class SignalRClientEntry : IArtemisClientEntry
    {
        public string Identifier { get; }

        public event PublishExceptionDelegate OnPublishException;

        public SignalRClientEntry(string identifier)
        {
            Identifier = identifier;
        }

        /// <summary>
        /// This method triggers the <see cref="OnPublishException"/> event.
        /// </summary>
        /// <param name="ex"></param>
        protected void InvokeOnPublishException(Exception ex)
        {
            // With no subscribers the exception is dropped silently. Handlers receive this entry
            // as the sender, so they can tell which client's publish failed.
            OnPublishException?.Invoke(this, ex);
        }
    }
}
