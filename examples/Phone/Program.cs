// The phone's part and no more: the stand-in services and the web stack pointed at them, the agent
// named as the manifest names it, GarmeVik started as the phone starts it (a start uri may be given,
// as a tile or a hub item gives one), then the touchscreen shell on standard input.
using System;
using System.Net;
using GarmeVik.Stubs.Services;
using Microsoft.Phone.BackgroundAudio;
using WindowsPhone.Host;

namespace GarmeVik.Example
{
    static class Program
    {
        static void Main(string[] args)
        {
            StubServices services = StubServices.Start(int.Parse(Environment.GetEnvironmentVariable("GARMEVIK_PORT") ?? "8642"));
            Console.WriteLine("stand-in services on 127.0.0.1:{0}", services.Port);
            WebRequest.DefaultWebProxy = services.Proxy;
            StubServices.TrustCertificate();
            BackgroundAudioPlayer.AgentType = typeof(ZensaVan.AudioTrackStreamer);
            Devices.PrepareStore();

            var app = new App();
            PhoneShell.Launch();
            app.RootFrame.Navigate(new Uri(args.Length > 0 ? args[0] : "/MainPage.xaml", UriKind.Relative));
            PhoneShell.Run(Console.In);
            services.Stop();
        }
    }
}
