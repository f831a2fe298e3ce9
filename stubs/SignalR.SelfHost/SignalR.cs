// Stand-in for ASP.NET SignalR 2: hubs are reached in process, without HTTP, transports or groups,
// by a client whose Invoke dispatches a call as SignalR's hub dispatcher does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Infrastructure;
using Microsoft.AspNet.SignalR.Json;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;

namespace Owin
{
    public static class OwinExtensions
    {
        /// <summary>
        /// Make the hubs reachable with this configuration.
        /// </summary>
        public static IAppBuilder MapSignalR(this IAppBuilder builder, HubConfiguration configuration)
        {
            builder.Properties[typeof(HubConfiguration).FullName] = configuration;
            return builder;
        }
    }
}

namespace Microsoft.AspNet.SignalR
{
    public static class GlobalHost
    {
        public static DefaultDependencyResolver DependencyResolver { get; } = new DefaultDependencyResolver();

        public static IConnectionManager ConnectionManager { get; } = new ConnectionManager();
    }

    public class DefaultDependencyResolver
    {
        /// <summary>
        /// SignalR's DefaultDependencyResolver registers its own default services, such as the
        /// parameter resolver. This stub starts empty and returns null for any type that was not
        /// registered.
        /// </summary>
        private readonly ConcurrentDictionary<Type, Func<object>> _activators = new ConcurrentDictionary<Type, Func<object>>();

        public void Register(Type serviceType, Func<object> activator)
        {
            _activators[serviceType] = activator;
        }

        public object GetService(Type serviceType)
        {
            return _activators.TryGetValue(serviceType, out var activator) ? activator() : null;
        }
    }

    public class HubConfiguration
    {
        public bool EnableDetailedErrors { get; set; }

        public DefaultDependencyResolver Resolver { get; set; }
    }

    public abstract class Hub
    {
        public HubCallerContext Context { get; set; }
    }

    public abstract class Hub<T> : Hub where T : class
    {
    }

    public interface IHubContext
    {
        IHubConnectionContext<dynamic> Clients { get; }
    }
}

namespace Microsoft.AspNet.SignalR.Infrastructure
{
    public interface IConnectionManager
    {
        IHubContext GetHubContext(string hubName);
    }

    internal class ConnectionManager : IConnectionManager
    {
        public IHubContext GetHubContext(string hubName)
        {
            return new HubContext(hubName);
        }
    }

    /// <summary>
    /// Each call on <see cref="All"/> reaches every client connected to the hub.
    /// </summary>
    internal class HubContext : DynamicObject, IHubContext, IHubConnectionContext<object>
    {
        private readonly string _hubName;

        public HubContext(string hubName)
        {
            _hubName = hubName;
        }

        public IHubConnectionContext<dynamic> Clients => this;

        public object All => this;

        /// <summary>
        /// SignalR would send the call over each connection's transport. This stub only appends the
        /// method name and arguments to the Received list of every HubClient in the process with
        /// this hub name, whatever URL that client was made for, and returns a completed task.
        /// </summary>
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            foreach (var client in HubClient.Connected.Where(c => c.HubName == _hubName))
            {
                client.Received.Add(Tuple.Create(binder.Name, args));
            }
            result = Task.CompletedTask;
            return true;
        }
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class HubNameAttribute : Attribute
    {
        public HubNameAttribute(string hubName)
        {
            HubName = hubName;
        }

        public string HubName { get; }
    }

    public class HubCallerContext
    {
        public HubCallerContext(string connectionId)
        {
            ConnectionId = connectionId;
        }

        public string ConnectionId { get; }
    }

    public interface IHubConnectionContext<T>
    {
        T All { get; }
    }

    public interface IParameterResolver
    {
        IList<object> ResolveMethodParameters(MethodDescriptor method, IList<IJsonValue> values);
    }

    public class HubDescriptor
    {
        public string Name { get; set; }
    }

    public class MethodDescriptor
    {
        public string Name { get; set; }

        public HubDescriptor Hub { get; set; }

        public IList<ParameterDescriptor> Parameters { get; set; }
    }

    public class ParameterDescriptor
    {
        public string Name { get; set; }

        public Type ParameterType { get; set; }
    }
}

namespace Microsoft.AspNet.SignalR.Json
{
    public interface IJsonValue
    {
        object ConvertTo(Type type);
    }

    /// <summary>
    /// An argument as the raw JSON text that the client sent.
    /// </summary>
    internal class JRawValue : IJsonValue
    {
        private readonly string _value;

        public JRawValue(string value)
        {
            _value = value;
        }

        public object ConvertTo(Type type)
        {
            return JsonConvert.DeserializeObject(_value, type);
        }
    }
}

namespace Microsoft.AspNet.SignalR.Client
{
    public class HubClient
    {
        /// <summary>
        /// Every client connected in this process.
        /// </summary>
        internal static readonly List<HubClient> Connected = new List<HubClient>();

        private readonly string _url;

        public HubClient(string url, string hubName)
        {
            _url = url;
            HubName = hubName;
            Connected.Add(this);
        }

        public string ConnectionId { get; } = Guid.NewGuid().ToString();

        public string HubName { get; }

        /// <summary>
        /// The calls that the hub sent this client: method name and arguments.
        /// </summary>
        public List<Tuple<string, object[]>> Received { get; } = new List<Tuple<string, object[]>>();

        /// <summary>
        /// Call a hub method, each argument as the JSON text that a client sends.
        /// </summary>
        public object Invoke(string method, params string[] jsonArguments)
        {
            if (!WebApp.Started.TryGetValue(_url, out var app) || !app.Properties.TryGetValue(typeof(HubConfiguration).FullName, out var mapped))
            {
                throw new InvalidOperationException($"No app with SignalR is started at {_url}");
            }
            var configuration = (HubConfiguration)mapped;
            var hubType = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
                .Single(t => !t.IsAbstract && t.GetCustomAttribute<HubNameAttribute>()?.HubName == HubName);
            var hub = (Hub)(configuration.Resolver.GetService(hubType) ?? Activator.CreateInstance(hubType));
            hub.Context = new HubCallerContext(ConnectionId);

            var target = hubType.GetMethods().Single(m => m.Name == method && m.GetParameters().Length == jsonArguments.Length);
            var descriptor = new MethodDescriptor
            {
                Name = method,
                Hub = new HubDescriptor { Name = HubName },
                Parameters = target.GetParameters()
                    .Select(p => new ParameterDescriptor { Name = p.Name, ParameterType = p.ParameterType }).ToList()
            };
            var resolver = (IParameterResolver)configuration.Resolver.GetService(typeof(IParameterResolver));
            var parameters = resolver.ResolveMethodParameters(
                descriptor, jsonArguments.Select(a => (IJsonValue)new JRawValue(a)).ToList());
            try
            {
                return target.Invoke(hub, parameters.ToArray());
            }
            catch (TargetInvocationException e)
            {
                // The hub's own exception reaches the caller here, and EnableDetailedErrors is
                // ignored. SignalR would instead send the client an error result whose detail
                // depends on that setting.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}
