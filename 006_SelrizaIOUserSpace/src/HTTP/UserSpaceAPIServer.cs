using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using System.Web.Http.SelfHost;
using Selriza.Logging.Messaging;
using Selriza.Portable.Extensions;

namespace Selriza.IO.UserSpace.HTTP
{
    /// <summary>
    /// WebClient whose requests in practice never time out: int.MaxValue milliseconds is about 24.8
    /// days.
    /// </summary>
    public class APIWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            w.Timeout = int.MaxValue;
            return w;
        }
    }

    /// <summary>
    /// The API's controllers live in this assembly. Web API's default resolver reads the types of
    /// every assembly in the host process and fails each request when one of them can't be read
    /// (e.g. one built on WPF, under Mono).
    /// </summary>
    internal class APIAssembliesResolver : IAssembliesResolver
    {
        public ICollection<Assembly> GetAssemblies()
        {
            return new[] { typeof(UserSpaceAPIServer).Assembly };
        }
    }

    public class UserSpaceAPIServer
    {

        private HttpSelfHostServer _currentServer = null;

        internal UserSpaceAPIServer Start(string basehostaddress, string startpath)
        {
            var config = new HttpSelfHostConfiguration(new Uri(basehostaddress));

            // Web API tries routes in order. This one takes a controller and an optional command.
            // The two below add source/destination segments, and then start/len segments.
            config.Routes.MapHttpRoute(
                "DefaultApi",
                @"virtualfs/{controller}/{command}",
                new { command = RouteParameter.Optional }
            );

            config.Routes.MapHttpRoute(
            "FileAPI",                  // Route name
            "virtualfs/{controller}/{command}/{source}/{destination}"
            );

            config.Routes.MapHttpRoute(
                "FileAPIExt",                  // Route name
                "virtualfs/{controller}/{command}/{source}/{destination}/{start}/{len}"
            );

            // With the XML media types removed, responses are negotiated to JSON.
            config.Formatters.XmlFormatter.SupportedMediaTypes.Clear();
            config.Services.Replace(typeof(IAssembliesResolver), new APIAssembliesResolver());

            // Raises the receive limit to int.MaxValue bytes so large bodies are accepted.
            config.MaxReceivedMessageSize = int.MaxValue;
            // Each waiting receive holds a pool thread on Mono; more of them than the pool starts
            // with make every request wait seconds for a new thread.
            config.MaxConcurrentRequests = Environment.ProcessorCount;

            _currentServer = new HttpSelfHostServer(config);

            // A failure to open is only logged, and the instance is returned either way.
            try
            {
                _currentServer.OpenAsync().Wait();

                MessageManager.Instance.Send(this, "Dedup aux command service listening on " + basehostaddress);
            }
            catch (Exception err)
            {
                MessageManager.Instance.Send(this, "Aux command service failed to listen to " + basehostaddress + ". Error was:" + err.ToStringComplete());
            }

            return this;
        }

        /// <summary>
        /// Does nothing if no server was created. Errors while closing are ignored.
        /// </summary>
        internal void Stop()
        {
            if (_currentServer != null)
            {
                try
                {
                    _currentServer.CloseAsync().Wait();
                }
                catch
                {

                }
            }
        }
    }
}
