// ZASTĘPNIK (stub) bibliotek Owin, Microsoft.Owin, Microsoft.Owin.Hosting i Microsoft.AspNet.WebApi.Owin,
// których NuGet na tych maszynach nie serwuje. Tylko członkowie używani przez Startup.cs,
// AppBuilderExtensions.cs, CustomMiddleware.cs i OwinStartService.cs. Nasłuch to HttpListener, a
// żądanie przechodzi przez HttpServer z pakietu Microsoft.AspNet.WebApi.Core.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.Owin;

namespace Owin
{
    /// <summary>Składa potok: middleware w kolejności dodania, na końcu Web API.</summary>
    public interface IAppBuilder
    {
        IAppBuilder Use(object middleware, params object[] args);
    }

    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            return app.Use(typeof(WebApiMiddleware), configuration);
        }
    }

    /// <summary>Przekazuje żądanie do HttpServer Web API i kopiuje odpowiedź.</summary>
    internal class WebApiMiddleware : OwinMiddleware
    {
        private readonly HttpMessageInvoker invoker;

        public WebApiMiddleware(OwinMiddleware next, HttpConfiguration configuration) : base(next)
        {
            invoker = new HttpMessageInvoker(new HttpServer(configuration));
        }

        public override async Task Invoke(IOwinContext context)
        {
            var listenerRequest = context.ListenerContext.Request;
            var request = new HttpRequestMessage(new HttpMethod(listenerRequest.HttpMethod), listenerRequest.Url);
            var body = new MemoryStream();
            if (listenerRequest.HasEntityBody)
                await listenerRequest.InputStream.CopyToAsync(body);
            request.Content = new ByteArrayContent(body.ToArray());
            foreach (string name in listenerRequest.Headers.AllKeys)
            {
                var values = listenerRequest.Headers.GetValues(name);
                if (!request.Headers.TryAddWithoutValidation(name, values))
                    request.Content.Headers.TryAddWithoutValidation(name, values);
            }

            using (HttpResponseMessage response = await invoker.SendAsync(request, CancellationToken.None))
            {
                var listenerResponse = context.ListenerContext.Response;
                listenerResponse.StatusCode = (int)response.StatusCode;
                var headers = response.Headers.AsEnumerable();
                if (response.Content != null)
                    headers = headers.Concat(response.Content.Headers);
                foreach (var header in headers.Where(h => h.Key != "Content-Length" && h.Key != "Transfer-Encoding"))
                    listenerResponse.Headers[header.Key] = string.Join(",", header.Value);
                if (response.Content != null)
                {
                    byte[] bytes = await response.Content.ReadAsByteArrayAsync();
                    await listenerResponse.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                }
            }
            if (Next != null)
                await Next.Invoke(context);
        }
    }
}

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IOwinResponse Response { get; }
        HttpListenerContext ListenerContext { get; }
    }

    public interface IOwinResponse
    {
        IHeaderDictionary Headers { get; }
        Task WriteAsync(string text);
    }

    public interface IHeaderDictionary
    {
        string this[string key] { get; set; }
    }

    public abstract class OwinMiddleware
    {
        protected OwinMiddleware(OwinMiddleware next)
        {
            Next = next;
        }

        protected OwinMiddleware Next { get; private set; }

        public abstract Task Invoke(IOwinContext context);
    }

    internal class OwinContext : IOwinContext, IOwinResponse, IHeaderDictionary
    {
        public OwinContext(HttpListenerContext listenerContext)
        {
            ListenerContext = listenerContext;
        }

        public HttpListenerContext ListenerContext { get; private set; }
        public IOwinResponse Response { get { return this; } }
        public IHeaderDictionary Headers { get { return this; } }

        public string this[string key]
        {
            get { return ListenerContext.Response.Headers[key]; }
            set { ListenerContext.Response.Headers[key] = value; }
        }

        public Task WriteAsync(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            return ListenerContext.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    using global::Owin;

    public static class WebApp
    {
        /// <summary>
        /// Tworzy TStartup, wywołuje jego Configuration(IAppBuilder) i nasłuchuje na url, aż do Dispose.
        /// </summary>
        public static IDisposable Start<TStartup>(string url)
        {
            var builder = new AppBuilder();
            object startup = Activator.CreateInstance(typeof(TStartup));
            typeof(TStartup).GetMethod("Configuration", new[] { typeof(IAppBuilder) }).Invoke(startup, new object[] { builder });
            return new Host(url.EndsWith("/") ? url : url + "/", builder.Build());
        }

        private class AppBuilder : IAppBuilder
        {
            private readonly List<Tuple<Type, object[]>> middlewares = new List<Tuple<Type, object[]>>();

            public IAppBuilder Use(object middleware, params object[] args)
            {
                // Only a Type works as middleware here. For a delegate, which the real
                // IAppBuilder.Use also accepts, the cast fails with InvalidCastException. Args are
                // passed to the constructor after the next middleware.
                middlewares.Add(Tuple.Create((Type)middleware, args));
                return this;
            }

            public OwinMiddleware Build()
            {
                OwinMiddleware next = null;
                for (int i = middlewares.Count - 1; i >= 0; i--)
                    next = (OwinMiddleware)Activator.CreateInstance(middlewares[i].Item1, new object[] { next }.Concat(middlewares[i].Item2).ToArray());
                return next;
            }
        }

        private class Host : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            private readonly OwinMiddleware pipeline;

            public Host(string prefix, OwinMiddleware pipeline)
            {
                this.pipeline = pipeline;
                listener.Prefixes.Add(prefix);
                listener.Start();
                Task.Run(Listen);
            }

            private async Task Listen()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    var _ = Task.Run(() => Handle(context));
                }
            }

            private async Task Handle(HttpListenerContext context)
            {
                try
                {
                    if (pipeline != null)
                        await pipeline.Invoke(new OwinContext(context));
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                }
                finally
                {
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                listener.Stop();
                listener.Close();
            }
        }
    }
}
