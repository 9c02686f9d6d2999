using System;
using System.Net;
using GarmeVik.Stubs.Services;
using Xunit;

namespace GarmeVik.Tests.Streaming
{
    /// <summary>Tests that use the phone's one player, UI queue and web proxy run alone, one after another.</summary>
    [CollectionDefinition("Phone", DisableParallelization = true)]
    public class PhoneCollection
    {
        private static readonly Lazy<StubServices> _services = new Lazy<StubServices>(() =>
        {
            StubServices services = StubServices.Start(0);
            StubServices.TrustCertificate();
            return services;
        });

        /// <summary>The stand-in services on a free port, with the web stack pointed at their proxy.</summary>
        public static StubServices Services()
        {
            WebRequest.DefaultWebProxy = _services.Value.Proxy;
            return _services.Value;
        }
    }
}
