// Stand-in web services: what each stand-in host gives the proxy.
using System.Collections.Generic;
using System.IO;

namespace GarmeVik.Stubs.Services
{
    /// <summary>One HTTP request as the proxy read it (absolute-form, or inside a CONNECT tunnel).</summary>
    public class StubRequest
    {
        public string Method;
        public string Scheme;            // "http" or "https"
        public string Host;              // without port, lower case
        public int Port;
        public string PathAndQuery;      // "/Browse.ashx?c=music"
        public string Path;              // "/Browse.ashx"
        public Dictionary<string, string> Query = new Dictionary<string, string>();   // unescaped, keys lower case
        public Dictionary<string, string> Headers = new Dictionary<string, string>(); // keys lower case
        public byte[] Body = new byte[0];
    }

    /// <summary>
    /// The answer. Set Status/Headers, then either set Body, or call Begin() and write to the
    /// returned stream (for live streams; the connection closes when Handle returns).
    /// </summary>
    public abstract class StubResponse
    {
        public int Status = 200;
        public string Reason = "OK";
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
        public byte[] Body;

        /// <summary>Sends status and headers (no Content-Length) and gives the body stream.</summary>
        public abstract Stream Begin();

        /// <summary>True once the client has gone away.</summary>
        public abstract bool Closed { get; }
    }

    public interface IStubHost
    {
        /// <summary>True for the host names this stand-in answers.</summary>
        bool Serves(string host);

        /// <summary>Answers one request; may block while it streams.</summary>
        void Handle(StubRequest request, StubResponse response);
    }
}
