/*
 * Serves HTTP on a free loopback port. The constructor starts a background thread that answers
 * each request from Answers by the name in its path and logs the request's path and query in
 * Requests. The thread keeps serving until Dispose closes the listener.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Privatise.Tests
{
    /// <summary>
    /// A portal on 127.0.0.1 for the client's calls: answers each /api/NAME/ with the JSON set for
    /// NAME and keeps the address of every request.
    /// </summary>
    public sealed class Portal : IDisposable
    {
        public readonly Dictionary<string, string> Answers = new Dictionary<string, string>();
        public readonly List<string> Requests = new List<string>();
        public readonly string Url;
        private readonly HttpListener listener = new HttpListener();

        public Portal()
        {
            // Binding to port 0 and stopping at once finds a port that is free at that moment,
            // which the HttpListener then takes.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Url = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Once Dispose closes the listener, GetContext throws HttpListenerException
                    // and the loop ends here.
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                // The path /api/check-mfa/ becomes check-mfa, the key the tests use in Answers.
                string name = context.Request.Url.AbsolutePath.Replace("/api/", "").Trim('/');
                string answer;
                lock (Requests)
                {
                    Requests.Add(context.Request.Url.PathAndQuery);
                    Answers.TryGetValue(name, out answer);
                }
                // A name with no answer gets a 404 and an empty body, which the failure tests rely
                // on.
                context.Response.StatusCode = answer == null ? 404 : 200;
                byte[] body = Encoding.UTF8.GetBytes(answer ?? "");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
