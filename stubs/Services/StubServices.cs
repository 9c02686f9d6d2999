// Stand-in web services: starts the local proxy with every stand-in host (guide, Last.fm, Twitter,
// ad server, radio stream hosts) and gives the web proxy and certificate trust for this process.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using GarmeVik.Stubs.Services.Streams;

namespace GarmeVik.Stubs.Services
{
    public class StubServices
    {
        private static readonly Lazy<X509Certificate2> _certificate = new Lazy<X509Certificate2>(StubServer.MakeCertificate);
        private StubServer _server;

        /// <summary>Listens on 127.0.0.1 only; port 0 takes a free port.</summary>
        public static StubServices Start(int port)
        {
            var hosts = new List<IStubHost>
            {
                new StreamHost(), new GuideHost(), new LastFmHost(), new TwitterHost(), new SmaatoHost(),
            };
            var services = new StubServices();
            services._server = new StubServer(port, hosts, _certificate.Value);
            services.Proxy = new WebProxy("127.0.0.1", services.Port);
            return services;
        }

        public int Port { get { return _server.Port; } }

        /// <summary>For WebRequest.DefaultWebProxy: every stand-in host, by name, over http and https.</summary>
        public IWebProxy Proxy { get; private set; }

        /// <summary>Makes this process's web stack accept the stand-in's self-signed certificate.</summary>
        public static void TrustCertificate()
        {
            string hash = _certificate.Value.GetCertHashString();
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                errors == SslPolicyErrors.None || (certificate != null && certificate.GetCertHashString() == hash);
        }

        /// <summary>Host-only: the urls of the last requests any stand-in read, as asked, oldest first.</summary>
        public static string[] Requests
        {
            get { lock (StubServer.Recent) return StubServer.Recent.ToArray(); }
        }

        /// <summary>Stops listening and closes every open connection, which ends live streams.</summary>
        public void Stop()
        {
            _server.Stop();
        }
    }
}
