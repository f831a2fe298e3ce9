using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Principal;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Json;
using Newtonsoft.Json;
using Owin;
using Microsoft.Owin.Hosting;
using Microsoft.Owin.Logging;
using Melmedex.Artemis.Contracts.Services.Messages;
using Melmedex.Artemis.Hosting.Messages;
using Melmedex.Artemis.Hosting.SignalR.Messages;

namespace Melmedex.Artemis.Hosting.SignalR
{
    /// <summary>
    /// Host for SignalR services.
    /// </summary>
    public sealed class SignalRServiceHoster : ArtemisServiceHoster
    {
        /// <summary>
        /// Replaces SignalR's default argument binding. Value types are converted directly, while
        /// reference types are deserialized from the raw JSON text with type names honoured.
        /// </summary>
        private class ArtemisParameterResolver : IParameterResolver
        {
            private readonly SignalRServiceHoster _host;
            /// <summary>
            /// The serializer settings required to deserialize typed objects
            /// </summary>
            private readonly JsonSerializerSettings _serializerSettings = new JsonSerializerSettings
            { TypeNameHandling = TypeNameHandling.Objects };

            public ArtemisParameterResolver(SignalRServiceHoster host)
            {
                _host = host;
            }

            public IList<object> ResolveMethodParameters(MethodDescriptor method, IList<IJsonValue> values)
            {
                List<object> parameters = new List<object>();
                try
                {
                    // Values bind by position to method.Parameters at the same index, so the call
                    // assumes there are no more values than declared parameters.
                    for (var i = 0; i < values.Count; ++i)
                    {
                        var value = values[i];
                        // A JSON null binds as null even for a value-type parameter, because the
                        // type check below skips null entries.
                        if (value == null)
                        {
                            parameters.Add(null);
                        }
                        else
                        {
                            if (method.Parameters[i].ParameterType.IsValueType)
                            {
                                parameters.Add(value.ConvertTo(method.Parameters[i].ParameterType));
                            }
                            else
                            {
                                // HACK: Deep dive into JsonObject object to extract raw data from the HTTP stream
                                // Unfortunately, we do not know the exact name of the internal structure require for this
                                // and need to extract the first field in the JsonObject.
                                // See https://github.com/SignalR/SignalR-Client-Cpp/issues/64#issuecomment-188958055
                                // for a more complete discussion on this issue
                                var rawValue = (string)value.GetType().GetField("_value", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(value);
                                // With TypeNameHandling.Objects, the payload's $type can name a
                                // subtype. Any result that is not assignable to the declared
                                // parameter type is rejected just below.
                                var actual = JsonConvert.DeserializeObject(
                                    rawValue,
                                    method.Parameters[i].ParameterType,
                                    _serializerSettings
                                );
                                if (actual != null && !method.Parameters[i].ParameterType.IsInstanceOfType(actual))
                                {
                                    throw new InvalidOperationException(
                                        $"No DTO translation type found for parameter {method.Parameters[i].Name} (Provided type {actual.GetType().FullName}, expected {method.Parameters[i].ParameterType.FullName})"
                                    );
                                }
                                parameters.Add(actual);
                            }
                        }
                    }
                    // This second pass also covers value-type conversions, so any type mismatch
                    // raises ArgumentException before the hub method runs.
                    for (var i = 0; i < parameters.Count; ++i)
                    {
                        if (parameters[i] != null && !method.Parameters[i].ParameterType.IsInstanceOfType(parameters[i]))
                        {
                            throw new ArgumentException(
                                $"Parameter index {i} ({method.Parameters[i].Name}) expected {method.Parameters[i].ParameterType.FullName}, got {parameters[i].GetType().FullName}"
                            );
                        }
                    }
                }
                catch (Exception e)
                {
                    // The error is logged and then rethrown, so SignalR still reports the failure
                    // to the calling client.
                    _host?.Logger.WriteCritical($"Error invoking Hub method {method.Hub.Name}.{method.Name}", e);
                    throw;
                }
                return parameters;
            }
        }

        /// <summary>
        /// Every logger name maps to the single host Logger. Create returns whatever Logger holds
        /// at the time of the call, which is null if it was never set.
        /// </summary>
        private class ArtemisLoggerFactory : ILoggerFactory
        {
            private readonly SignalRServiceHoster _host;

            public ArtemisLoggerFactory(SignalRServiceHoster host)
            {
                _host = host;
            }

            public ILogger Create(string name)
            {
                return _host.Logger;
            }
        }

        public ILogger Logger { get; set; }

        /// <summary>
        /// Map from client interfaces to service name mapping.
        /// </summary>
        private readonly IDictionary<Type, string> _clientServiceMap = new Dictionary<Type, string>();

        /// <summary>
        /// The web app hosting the services.
        /// </summary>
        private IDisposable _webApp;

        /// <summary>
        /// Construct new instance of <see cref="SignalRServiceHoster"/>.
        /// </summary>
        /// <param name="baseUri">The base URI.</param>
        /// <param name="clientManager">The client manager.</param>
        public SignalRServiceHoster(string baseUri, ArtemisClientManager clientManager, IReadOnlyDictionary<string, string> options)
            : base(baseUri, clientManager, options)
        {
            // Construction fails unless the process runs as a Windows Administrator. In that case
            // nothing is registered with GlobalHost.
            using (var identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                if ( !principal.IsInRole(WindowsBuiltInRole.Administrator) )
                {
                    throw new UnauthorizedAccessException("Only Administrators are capable of hosting SignalR services");
                }
            }

            // This is registered on the process-wide GlobalHost resolver, so it applies to every
            // SignalR hub in the process, not just the hubs of this hoster.
            GlobalHost.DependencyResolver.Register(typeof(IParameterResolver), () => new ArtemisParameterResolver(this));
        }

        /// <summary>
        /// Host a service.
        /// </summary>
        /// <typeparam name="TService">The implementation type.</typeparam>
        /// <typeparam name="TClient">The client callback interface.</typeparam>
        /// <param name="args">Constructor arguments for the service.</param>
        public void HostService<TService, TClient>(params object[] args)
            where TService : SignalRService<TClient> where TClient : class, IArtemisMessageClient
        {
            // The factory runs on every hub resolution, producing a fresh service built from args
            // with Host set. TService must carry HubNameAttribute. Hosting a second service with
            // the same TClient overwrites its mapping.
            GlobalHost.DependencyResolver.Register(
                typeof(TService),
                () =>
                {
                    var service = (TService)Activator.CreateInstance(typeof(TService), args);
                    service.Host = this;
                    return service;
                }
            );

            // Register the client callback interface to the service mapping
            _clientServiceMap[typeof(TClient)] =
                typeof(TService).GetCustomAttribute<HubNameAttribute>().HubName;
        }

        /// <summary>
        /// Start the hoster.
        /// </summary>
        public void Start()
        {
            // Calling Start while already running does nothing. After Dispose, Start creates a new
            // web app.
            if (_webApp == null)
            {
                _webApp = WebApp.Start(BaseUri, PerformWebAppStartup);
            }
        }

        /// <summary>
        /// Get the current client entry (SignalRClientEntry) from a hub context.
        /// </summary>
        /// <remarks>
        /// This method should only be used within SignalR hub context (for service implementation).
        /// </remarks>
        /// <typeparam name="TClient"></typeparam>
        /// <param name="service"></param>
        /// <returns></returns>
        public SignalRClientEntry GetCurrentClientEntry<TClient>(SignalRService<TClient> service)
            where TClient : class, IArtemisMessageClient
        {
            // The SignalR connection ID doubles as the client identifier in ClientManager.
            var connectionId = service.Context.ConnectionId;
            if ( connectionId == null )
            {
                return null;
            }

            SignalRClientEntry entry;
            // An existing entry of a different type under this ID is not returned. Instead, a new
            // SignalRClientEntry is created and passed to AddClient.
            if ( ClientManager.TryGetClient(connectionId, out var element) )
            {
                if ((entry = element as SignalRClientEntry) != null )
                {
                    return entry;
                }
            }

            entry = new SignalRClientEntry(connectionId);
            ClientManager.AddClient(entry);
            return entry;
        }

        /// <summary>
        /// Return the hub context for this client.
        /// </summary>
        /// <typeparam name="TClient">The client type</typeparam>
        /// <returns></returns>
        public IHubContext GetClientServiceContext<TClient>()
        {
            // Returns null for a client type that was never registered through HostService.
            if ( !_clientServiceMap.TryGetValue(typeof(TClient), out var service) )
            {
                return null;
            }

            return GlobalHost.ConnectionManager.GetHubContext(service);
        }

        /// <summary>
        /// Implementation of OWIN startup
        /// </summary>
        /// <param name="app"></param>
        private void PerformWebAppStartup(IAppBuilder app)
        {
            app.SetLoggerFactory(new ArtemisLoggerFactory(this));

            // Uses the same GlobalHost resolver that holds the parameter resolver and service
            // factories, so those registrations apply to this endpoint. Detailed errors expose
            // exception messages to clients.
            var hubConfiguration = new HubConfiguration
            {
                EnableDetailedErrors = true,
                Resolver = GlobalHost.DependencyResolver
            };

            app.MapSignalR(hubConfiguration);
        }

        /// <summary>
        /// Shutdown the hosting thread and discard all client sessions.
        /// </summary>
        public override void Dispose()
        {
            _webApp?.Dispose();
            // Clearing the reference lets a later Start open the endpoint again.
            _webApp = null;
        }
    }
}
