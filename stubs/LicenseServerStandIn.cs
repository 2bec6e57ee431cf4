// Stands in for the licence servers of 014_APIAccess (the store's order REST service and the
// licence manager REST service): a local HTTP listener that refuses every request with 401.
using System;
using System.Net;
using System.Net.Sockets;

namespace Stubs
{
    public sealed class LicenseServerStandIn : IDisposable
    {
        private readonly HttpListener mListener = new HttpListener();

        // Base address, e.g. "http://127.0.0.1:50123/"
        public string Url { get; }

        public LicenseServerStandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            mListener.Prefixes.Add(Url);
            mListener.Start();
            mListener.BeginGetContext(Refuse, null);
        }

        private void Refuse(IAsyncResult result)
        {
            try
            {
                HttpListenerContext context = mListener.EndGetContext(result);
                mListener.BeginGetContext(Refuse, null);
                context.Response.StatusCode = 401;
                context.Response.Close();
            }
            catch (Exception)
            {
                // Listener stopped
            }
        }

        public void Dispose()
        {
            mListener.Close();
        }
    }
}
