/*
 * Requests one ad from the Smaato ad server and parses the XML reply into read-only properties.
 * The caller sets the request properties, subscribes to NewAdAvailable and calls GetAd. GetAd
 * clears the previous results, builds the query URL and starts an HTTP load. When the data
 * arrives, every element in the reply is matched by local name, and the event is then raised on
 * the UI dispatcher. A non-OK response or a parse failure raises no event at all. The device id,
 * its hash and the session id are static, computed once per process and shared by all instances.
 */
namespace GarmeVik.Helpers.Ads
{
    using System;
    using System.Linq;
    using System.Net;
    using GarmeVik.Utils;
    using System.Xml.Linq;
    using System.Windows;
    using GarmeVik.Services;
    using System.Text;

    public delegate void NewAdAvailableHandler(object sender, EventArgs e);

    public class SmaatoAd
    {
        #region Static fields

        private static readonly string BASE_URL = "http://soma.smaato.net/oapi/reqAd.jsp";
        private static readonly string CLIENT = "sdkwp7-100";
        private static readonly string FORMAT = "ALL";
        private static readonly string _deviceId = RenlaLixService.GetDeviceSerialNumber();
        private static readonly string _msisdnhash = Decoders.SHA1(RenlaLixService.GetDeviceSerialNumber());
        /// <summary>
        /// Hashes the serial number plus the ticks at type initialization, so the session id stays
        /// the same for every request during one process run.
        /// </summary>
        private static readonly string _sessionId = Decoders.SHA1(RenlaLixService.GetDeviceSerialNumber() + DateTime.Now.Ticks);

        #endregion

        public int Pub { get; set; }
        public int Adspace { get; set; }
        public string Kws { get; set; }
        public int AdSpaceHeight { get; set; }
        public int AdSpaceWidth { get; set; }
        public string UA { get; set; }
        public string Status { get; private set; }
        public string ErrorCode { get; private set; }
        public string ErrorDescription { get; private set; }
        public string AdType { get; private set; }
        public string AdText { get; private set; }
        public string AdImageUri { get; private set; }
        public string Uri { get; private set; }
        public string BeaconUri { get; private set; }

        public event NewAdAvailableHandler NewAdAvailable;

        public SmaatoAd()
        {
            // A non-null default is needed because GetRequestUrl passes Kws to
            // Uri.EscapeDataString, which throws on null.
            Kws = "";

            Reset();
        }
        
        public void GetAd()
        {
            // Clearing first means a reused instance never reports stale fields when the new reply
            // lacks some elements.
            Reset();
            HttpLoader loader = new HttpLoader(false);
            loader.UserAgent = UA;
            loader.DataReceived += new EventHandler(loader_DataReceived);
            loader.Open(GetRequestUrl());
        }

        /// <summary>
        /// The empty string is the "absent" value for every result property.
        /// </summary>
        private void Reset(){
            Status = "";
            ErrorCode = "";
            ErrorDescription = "";
            AdType = "";
            AdText = "";
            AdImageUri = "";
            Uri = "";
            BeaconUri = "";
        }

        void loader_DataReceived(object sender, EventArgs e)
        {
            HttpLoader loader = sender as HttpLoader;

            if (loader.Response != null && loader.Response.StatusCode == HttpStatusCode.OK)
            {
                try
                {
                    XDocument xml = XDocument.Parse(loader.ResponseString);
                    // Descendants visits every element at any depth in document order. If a name
                    // appears twice, its last value wins.
                    var q = from el in xml.Descendants() select el;

                    foreach (var el in q)
                    {
                        switch (el.Name.LocalName)
                        {
                            case "status":
                                Status = el.Value;
                                break;
                            case "ad":
                                // If the type attribute is missing, .Value throws, and the catch
                                // below drops the whole reply without raising the event.
                                AdType = el.Attribute("type").Value;
                                break;
                            case "link":
                                AdImageUri = el.Value;
                                break;
                            case "action":
                                Uri = el.Attribute("target").Value;
                                break;
                            case "code":
                                ErrorCode = el.Value;
                                break;
                            case "desc":
                                ErrorDescription = el.Value;
                                break;
                            case "beacon":
                                BeaconUri = el.Value;
                                break;
                            case "adtext":
                                AdText = el.Value;
                                break;
                        }
                    }

                    // The event arguments are null. Dispatching lets subscribers touch UI elements
                    // directly.
                    if (NewAdAvailable != null)
                        Deployment.Current.Dispatcher.BeginInvoke(() => NewAdAvailable(this, null));
                }
                catch (Exception ex) { 
                    // A parse failure is only logged, so the caller never hears of it.
                    Log.WriteLine("Smaato response parse error: {0}", ex);
                }
            }
        }

        private string GetRequestUrl()
        {
            StringBuilder sb = new StringBuilder(BASE_URL);
            sb.AppendFormat("?adspace={0}", Adspace);
            sb.AppendFormat("&pub={0}", Pub);
            sb.AppendFormat("&client={0}", CLIENT);
            sb.AppendFormat("&format={0}", FORMAT);
            sb.AppendFormat("&ownid={0}", _deviceId);
            sb.AppendFormat("&width={0}", AdSpaceWidth);
            sb.AppendFormat("&height={0}", AdSpaceHeight);
            sb.AppendFormat("&msisdnhash={0}", _msisdnhash);
            sb.AppendFormat("&session={0}", _sessionId);
            // The keywords are escaped, so "radio,phone,mobile" is sent as
            // "radio%2Cphone%2Cmobile".
            sb.AppendFormat("&kws={0}", System.Uri.EscapeDataString(Kws));
            sb.Append("&beacon=true");
            sb.Append("&response=XML");
            sb.Append("&adcount=1");
            // The tick count differs on each call, so repeated requests never share an identical
            // URL.
            sb.AppendFormat("&t={0}", DateTime.Now.Ticks);
            return sb.ToString();
        }
    }
}
