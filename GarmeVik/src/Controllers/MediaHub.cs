/*
 * Publishes the current station to the phone's media history. SetNowPlaying builds two
 * MediaHistoryItem entries, one for Now Playing and one for the history list, each with the
 * station's Url or GuideId, Title and a From tag in PlayerContext. If the station has an image, it
 * is downloaded, drawn with the bundled logo onto a 358x358 canvas and encoded twice as JPEG
 * within MediaHistoryItem.MaxImageSize; otherwise bundled default tiles are used.
 * OnNowPlayingImageStream ends both paths, writing the items to MediaHistory and logging its
 * exceptions rather than rethrowing them.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;

using Microsoft.Devices;

using GarmeVik.Services;
using GarmeVik.Utils;

namespace GarmeVik.Controllers
{
    public class MediaHub
    {
        private static readonly String LOGO_PATH = "Assets/Images/logo.png";
        private static readonly String DEFAULT_NP_TILE_PATH = "Assets/Images/DefaultNowPlayingTile.jpg";
        private static readonly String DEFAULT_HISTORY_TILE_PATH = "Assets/Images/DefaultHistoryTile.jpg";
        private static readonly int LOGO_MARGIN = 64;

        private MediaHistoryItem _history;
        private MediaHistoryItem _current;
        private BitmapImage _image;

        /// <summary>
        /// Returns before touching any field when the title is empty, so the previous items and
        /// image stay as they were.
        /// </summary>
        public void SetNowPlaying(RadioGuideNode node)
        {
            if (String.IsNullOrEmpty(node.Title)) {
                Log.WriteLine("Invalid Now Playing item");
                return;
            }

            _current = new MediaHistoryItem();
            _current.Source = "";
            _current.Title = node.Title;
            if (node.IsStream) {
                _current.PlayerContext.Add("Url", node.Url);
            } else {
                _current.PlayerContext.Add("GuideId", node.GuideId);
                // FmFreq is added only above 1.0, so a zero frequency leaves the key out; 101.1 is
                // stored as its ToString text.
                if (node.FmFrequency > 1.0) {
                    _current.PlayerContext.Add("FmFreq", node.FmFrequency.ToString());
                }
            }
            _current.PlayerContext.Add("Title", node.Title);
            // From tells the two entries apart: "NP" here and "H" for the history entry.
            _current.PlayerContext.Add("From", "NP");

            _history = new MediaHistoryItem();
            _history.Source = "";
            _history.Title = node.Title;
            if (node.IsStream) {
                _history.PlayerContext.Add("Url", node.Url);
            } else {
                _history.PlayerContext.Add("GuideId", node.GuideId);
                if (node.FmFrequency > 1.0) {
                    _history.PlayerContext.Add("FmFreq", node.FmFrequency.ToString());
                }
            }
            _history.PlayerContext.Add("Title", node.Title);
            _history.PlayerContext.Add("From", "H");

            // Clearing _image makes any download still running for an earlier station ignored, and
            // the default tiles are published at once.
            if (!node.HasImage) {
                _image = null;
                OnNowPlayingImageStream(null, null);
                return;
            }

            BitmapImage image = new BitmapImage();
            // Only the last station's image is used; a download still running for an earlier
            // station is ignored when it ends.
            _image = image;
            // None makes the download start as soon as UriSource is set, instead of being delayed.
            image.CreateOptions = BitmapCreateOptions.None;
            image.ImageOpened += image_ImageOpened;
            image.ImageFailed += image_ImageFailed;
            image.UriSource = new Uri(node.SquareImageUrl, UriKind.Absolute);
        }

        /// <summary>
        /// A failed download falls back to the default tile images.
        /// </summary>
        void image_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            if (sender != _image) {
                return;
            }
            OnNowPlayingImageStream(null, null);
        }

        void image_ImageOpened(object sender, RoutedEventArgs e)
        {
            if (sender != _image) {
                return;
            }
            // The station image fills a 230x230 square (358 - 2*64) placed at (64, 64), which
            // centres it; the logo is then drawn at its natural size at (12, 0).
            var canvas = new WriteableBitmap(358, 358);

            // Render background image
            Image background = new Image();
            background.Width = 358 - LOGO_MARGIN * 2;
            background.Height = 358 - LOGO_MARGIN * 2;
            background.Source = sender as BitmapImage;
            background.Stretch = Stretch.UniformToFill;

            TranslateTransform transform = new TranslateTransform();
            transform.X = LOGO_MARGIN;
            transform.Y = LOGO_MARGIN;
            canvas.Render(background, transform);
            canvas.Invalidate();

            // Render logo image
            StreamResourceInfo info = Application.GetResourceStream(new Uri(LOGO_PATH, UriKind.Relative));
            BitmapImage logoImage = new BitmapImage();
            logoImage.SetSource(info.Stream);
            Image logo = new Image();
            logo.Source = logoImage;
            logo.Stretch = Stretch.None;

            TranslateTransform logoTransform = new TranslateTransform();
            logoTransform.X = 12;
            logoTransform.Y = 0;

            canvas.Render(logo, logoTransform);
            canvas.Invalidate();

            // Optimize jpeg for now playing 358x358
            MemoryStream npImageStream;
            SaveOptimizedJpeg(canvas, 358, 358, MediaHistoryItem.MaxImageSize, out npImageStream);

            // Optimize jpeg for history 173x173
            MemoryStream historyImageStream;
            SaveOptimizedJpeg(canvas, 173, 173, MediaHistoryItem.MaxImageSize, out historyImageStream);

            OnNowPlayingImageStream(npImageStream, historyImageStream);
        }

        /// <summary>
        /// Tries quality 75, 70 and so on down to 25, stopping at the first result within maxSize.
        /// After the encode at 25, quality becomes 20 and the loop stops, so the result can still
        /// exceed maxSize.
        /// </summary>
        private void SaveOptimizedJpeg(WriteableBitmap canvas, int width, int height, int maxSize, out MemoryStream stream)
        {
            stream = new MemoryStream();
            int quality = 75;
            do {
                stream.Position = 0;
                stream.SetLength(0);
                canvas.SaveJpeg(stream, width, height, 0, quality);
                quality -= 5;
            } while (stream.Length > maxSize && quality > 20);
        }

        /// <summary>
        /// Null streams are replaced with the bundled defaults. Each stream is rewound because the
        /// encoded ones are left at their end after writing.
        /// </summary>
        private void OnNowPlayingImageStream(Stream npImageStream, Stream historyImageStream)
        {
            if (npImageStream == null) {
                StreamResourceInfo info = Application.GetResourceStream(new Uri(DEFAULT_NP_TILE_PATH, UriKind.Relative));
                npImageStream = info.Stream;
            }
            Log.WriteLine("NP image stream {0} / {1} bytes", npImageStream.Length, MediaHistoryItem.MaxImageSize);

            npImageStream.Position = 0;
            _current.ImageStream = npImageStream;

            if (historyImageStream == null) {
                StreamResourceInfo info = Application.GetResourceStream(new Uri(DEFAULT_HISTORY_TILE_PATH, UriKind.Relative));
                historyImageStream = info.Stream;
            }
            Log.WriteLine("History image stream {0} / {1} bytes", historyImageStream.Length, MediaHistoryItem.MaxImageSize);

            historyImageStream.Position = 0;
            _history.ImageStream = historyImageStream;

            var mediaHistory = MediaHistory.Instance;
            // Each write has its own try, so a failure setting NowPlaying doesn't prevent
            // WriteRecentPlay.
            try {
                mediaHistory.NowPlaying = _current;
            } catch (Exception e) {
                Log.WriteLine("MediaHistory.Instance.NowPlaying Exception: " + e.Message);
            }
            try {
                mediaHistory.WriteRecentPlay(_history);
            } catch (Exception e) {
                Log.WriteLine("MediaHistory.Instance.WriteRecentPlay Exception: " + e.Message);
            }
        }
    }
} // end of namespace GarmeVik.Controllers
