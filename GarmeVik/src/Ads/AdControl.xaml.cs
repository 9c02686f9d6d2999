/*
 * Shows one banner ad as a static image, an animated GIF or a line of text, and opens a browser
 * when the user touches it. The first time the embedded browser loads, a script reads the
 * browser's user agent into a static field that all instances share. Start builds a SmaatoAd with
 * fixed size and keywords and requests an ad. The ad's event handler then chooses between the
 * image and text views and calls the beacon URL. Image bytes are buffered once response headers
 * arrive and are applied on the UI thread. Stop hides the control and detaches the ad. Start
 * copies UA when it is called, so an ad requested before detection finishes carries no user agent.
 */
namespace Ads
{
    using System;
    using System.IO;
    using System.Net;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media.Imaging;
    using Microsoft.Phone.Tasks;
    using GarmeVik.Helpers.Ads;
    using GarmeVik.Utils;
    using ImageTools;
    using ImageTools.IO.Gif;
    using GarmeVik.Services;

    public partial class AdControl : UserControl
    {
        #region Variables

        /// <summary>
        /// Both ids are copied into every SmaatoAd that Start creates.
        /// </summary>
        private static readonly int _publisherId = 0;
        private static readonly int _adSpaceId = 0;

        /// <summary>
        /// This is the current ad request, or null when the control is stopped. Start, Stop and the
        /// KeyWords setter change it under lock(this), and the UI-thread image callbacks check it
        /// for null.
        /// </summary>
        private SmaatoAd _ad;

        #endregion

        public Uri GifImageSource { get; set; }

        #region Variables

        /// <summary>
        /// Shared by all instances. It stays null until the browser script reports a value.
        /// </summary>
        private static string UA;

        private static string DEFAULT_KEYWORDS = "radio,phone,mobile";

        private string _keywords;

        public string KeyWords
        {
            get
            {
                return _keywords;
            }
            set
            {
                // The defaults are always prepended. For example, setting "jazz" stores
                // "radio,phone,mobile,jazz". A live ad gets the new list too, so any request that
                // ad builds later uses it.
                _keywords = DEFAULT_KEYWORDS + "," + value;
                lock (this)
                {
                    if (_ad != null)
                        _ad.Kws = _keywords;
                }
            }
        }

        #endregion
        #region Constructor

        public AdControl()
        {
            InitializeComponent();
            _keywords = DEFAULT_KEYWORDS;
            // Registers the ImageTools GIF decoder so that ExtendedImage can decode the GIF
            // streams passed to ApplyGifImage.
            ImageTools.IO.Decoders.AddDecoder<ImageTools.IO.Gif.GifDecoder>();

            wb.Loaded += wb_Loaded;
        }

        private void wb_Loaded(object sender, RoutedEventArgs e)
        {
            // Detection runs only while UA is empty. Once one instance has received a value, later
            // instances skip it.
            if (string.IsNullOrEmpty(UA))
                DetectUA();
        }

        private void DetectUA()
        {
            wb.IsScriptEnabled = true;
            wb.ScriptNotify += wb_ScriptNotify;
            // The script sends navigator.userAgent back through window.external.notify, which
            // raises ScriptNotify. This only works because scripting is enabled before the
            // navigation.
            wb.NavigateToString("<script>window.external.notify(navigator.userAgent);</script>");
        }

        void wb_ScriptNotify(object sender, Microsoft.Phone.Controls.NotifyEventArgs e)
        {
            Log.WriteLine("UA: {0}", e.Value);
            UA = e.Value;
        }

        #endregion

        #region Public methods

        public void Start()
        {
            lock (this)
            {
                // Restarting first unhooks the previous ad, so a late reply to that ad no longer
                // reaches this control.
                if (_ad != null)
                    Stop();
                _ad = new SmaatoAd();
                _ad.UA = UA;
                _ad.Pub = _publisherId;
                _ad.Adspace = _adSpaceId;
                // This fixed 450x75 size goes into the request URL as the width and height.
                _ad.AdSpaceHeight = 75;
                _ad.AdSpaceWidth = 450;
                _ad.Kws = _keywords;
                _ad.NewAdAvailable += new NewAdAvailableHandler(_ad_NewAdAvailable);
                // GetAd returns at once. The result comes back later through NewAdAvailable, which
                // SmaatoAd raises on the UI dispatcher.
                _ad.GetAd();
            }
        }

        public void Stop()
        {
            lock (this)
            {
                Visibility = Visibility.Collapsed;
                if (_ad != null)
                {
                    // Removing the handler works even with a new delegate instance, because
                    // delegate equality compares the target and the method.
                    _ad.NewAdAvailable -= new NewAdAvailableHandler(_ad_NewAdAvailable);
                    _ad = null;
                }
            }
        }

        #endregion

        private void _ad_NewAdAvailable(object sender, EventArgs e)
        {
            // Any other status hides the control. This includes the empty status left by Reset
            // when the reply had no status element.
            if (_ad.Status != "success")
            {
                Visibility = Visibility.Collapsed;
                return;
            }
            // Image ads finish asynchronously: visibility is set later, in ApplyGifImage or
            // ApplyImage.
            if (_ad.AdType == "IMG")
            {
                LoadAdImage();
            }
            else if (!string.IsNullOrEmpty(_ad.AdText))
            {
                AdText.Text = _ad.AdText;
                AdText.Visibility = Visibility.Visible;
                AdImage.Visibility = Visibility.Collapsed;
                AdGifImage.Visibility = Visibility.Collapsed;
                Visibility = Visibility.Visible;
            }
            else
            {
                Visibility = Visibility.Collapsed;
            }

            // The beacon is requested whenever the status is success, even when the ad has no text
            // and stays hidden. Its response is never read.
            if (!string.IsNullOrEmpty(_ad.BeaconUri))
            {
                HttpLoader loader = new HttpLoader(false) { UserAgent = UA };
                loader.Open(_ad.BeaconUri);
            }
        }

        private void LoadAdImage()
        {
            HttpLoader loader = new HttpLoader(false);
            loader.UserAgent = UA;
            loader.HeadersReceived += new EventHandler(loader_HeadersReceived);
            loader.Open(_ad.AdImageUri);
        }

        private void loader_HeadersReceived(object sender, EventArgs e)
        {
            HttpLoader loader = sender as HttpLoader;
            // A missing or non-OK response leaves the control as it was.
            if (loader.Response != null && loader.Response.StatusCode == HttpStatusCode.OK)
            {
                MemoryStream stream = new MemoryStream();
                // The whole body is buffered in memory, and Seek rewinds it, so the dispatcher
                // lambda decodes from this copy from the start after the loader has been cancelled
                // below.
                CopyStream(loader.Response.GetResponseStream(), stream);
                stream.Seek(0, SeekOrigin.Begin);
                // Only an exact "image/gif" content type takes the GIF path. Every other type,
                // including one with parameters appended, goes to BitmapImage.
                if(loader.Response.ContentType == "image/gif")
                    ApplyGifImage(stream);
                else
                    ApplyImage(stream);
            }
            // Cancel runs whether or not the image was read.
            loader.Cancel();
        }

        private void ApplyGifImage(Stream stream)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // A stopped control stays hidden when its image arrives late.
                if (_ad == null)
                    return;
                var image = new ExtendedImage();
                image.SetSource(stream);

                AdGifImage.Source = image;

                AdGifImage.Visibility = Visibility.Visible;
                AdImage.Visibility = Visibility.Collapsed;
                AdText.Visibility = Visibility.Collapsed;
                Visibility = Visibility.Visible;
            });
        }

        private void ApplyImage(Stream stream)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Same late-arrival check as the GIF path.
                if (_ad == null)
                    return;
                BitmapImage image = new BitmapImage();
                image.SetSource(stream);

                AdImage.Source = image;

                // Exactly one of the three views is left visible.
                AdImage.Visibility = Visibility.Visible;
                AdGifImage.Visibility = Visibility.Collapsed;
                AdText.Visibility = Visibility.Collapsed;
                Visibility = Visibility.Visible;
            });
        }

        public static void CopyStream(Stream input, Stream output)
        {
            // Copies in 32 KB chunks until Read returns 0. It neither rewinds nor closes either
            // stream; the caller does the seeking.
            byte[] buffer = new byte[32768];
            while (true)
            {
                int read = input.Read(buffer, 0, buffer.Length);
                if (read <= 0) break;
                output.Write(buffer, 0, read);
            }
        }

        private void Ad_MouseEnter(object sender, MouseEventArgs e)
        {
            string url = "http://www.radio-portal.example/";
            // Falls back to the fixed site when there is no ad or the ad has no click target.
            if (_ad != null && !string.IsNullOrEmpty(_ad.Uri))
                url = _ad.Uri;

            // The system browser opens on MouseEnter, which is when a touch begins on the phone.
            WebBrowserTask task = new WebBrowserTask() { Uri = new Uri(url) };
            task.Show();
        }
    }
}
