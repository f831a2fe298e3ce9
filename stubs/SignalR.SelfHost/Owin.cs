// Stand-in for OWIN self-hosting (Owin, Microsoft.Owin.Hosting, Microsoft.Owin.Logging):
// an app is started in process at a URL, without HTTP.
using System;
using System.Collections.Generic;
using Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>
        /// The started apps by URL.
        /// </summary>
        internal static readonly Dictionary<string, App> Started = new Dictionary<string, App>();

        /// <summary>
        /// Katana's WebApp.Start opens an HTTP listener at the URL. This stub opens none: it only
        /// runs the startup and records the app under the URL, which is where HubClient looks it
        /// up.
        /// </summary>
        public static IDisposable Start(string url, Action<IAppBuilder> startup)
        {
            var app = new App(url);
            startup(app);
            Started.Add(url, app);
            return app;
        }
    }

    internal class App : IAppBuilder, IDisposable
    {
        private readonly string _url;

        public App(string url)
        {
            _url = url;
        }

        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public void Dispose()
        {
            WebApp.Started.Remove(_url);
        }
    }
}

namespace Microsoft.Owin.Logging
{
    public interface ILogger
    {
        void WriteCritical(string message, Exception error);
    }

    public interface ILoggerFactory
    {
        ILogger Create(string name);
    }

    public static class AppBuilderLoggerExtensions
    {
        public static void SetLoggerFactory(this IAppBuilder app, ILoggerFactory loggerFactory)
        {
            app.Properties["server.LoggerFactory"] = loggerFactory;
        }
    }
}
