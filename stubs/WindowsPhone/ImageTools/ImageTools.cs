// Stand-in of the ImageTools library: ExtendedImage keeps the bytes it is given, decoders are
// registered by type, AnimatedImage shows an ExtendedImage. Nothing is decoded or drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace ImageTools
{
    public class ExtendedImage
    {
        private Uri _uri;

        public byte[] Bytes { get; private set; }
        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }
        public bool IsFilled { get { return Bytes != null; } }

        public event EventHandler LoadingCompleted;
        public event EventHandler<UnhandledExceptionEventArgs> LoadingFailed;

        public void SetSource(Stream stream)
        {
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            Take(ms.ToArray());
            if (LoadingCompleted != null) LoadingCompleted(this, EventArgs.Empty);
        }

        // Downloads through the real web stack; the events come on the UI thread.
        public Uri UriSource
        {
            get { return _uri; }
            set {
                _uri = value;
                if (value == null) return;
                ThreadPool.QueueUserWorkItem(_ => {
                    byte[] bytes = null;
                    Exception error = null;
                    try {
                        using (WebResponse r = WebRequest.Create(value).GetResponse())
                        using (Stream s = r.GetResponseStream()) {
                            var ms = new MemoryStream();
                            s.CopyTo(ms);
                            bytes = ms.ToArray();
                        }
                    } catch (Exception e) { error = e; }
                    Deployment.Current.Dispatcher.BeginInvoke(() => {
                        if (error != null) { if (LoadingFailed != null) LoadingFailed(this, new UnhandledExceptionEventArgs(error, false)); return; }
                        Take(bytes);
                        if (LoadingCompleted != null) LoadingCompleted(this, EventArgs.Empty);
                    });
                });
            }
        }

        private void Take(byte[] bytes)
        {
            Bytes = bytes;
            if (bytes.Length >= 10 && bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F') {
                PixelWidth = bytes[6] | bytes[7] << 8;
                PixelHeight = bytes[8] | bytes[9] << 8;
            }
        }
    }
}

namespace ImageTools.IO
{
    public interface IImageDecoder
    {
        bool IsSupportedFileExtension(string extension);
    }

    public static class Decoders
    {
        private static readonly List<Type> _decoders = new List<Type>();

        public static void AddDecoder<TDecoder>() where TDecoder : IImageDecoder
        {
            lock (_decoders) if (!_decoders.Contains(typeof(TDecoder))) _decoders.Add(typeof(TDecoder));
        }

        public static IList<Type> GetAvailableDecoders() { lock (_decoders) return _decoders.ToArray(); }
    }
}

namespace ImageTools.IO.Gif
{
    public class GifDecoder : IImageDecoder
    {
        public bool IsSupportedFileExtension(string extension) { return string.Equals(extension?.TrimStart('.'), "gif", StringComparison.OrdinalIgnoreCase); }
    }
}

namespace ImageTools.Controls
{
    public class AnimatedImage : FrameworkElement
    {
        public ExtendedImage Source { get { return Get<ExtendedImage>(); } set { Set(value); } }
        public Stretch Stretch { get { return Get(Stretch.Uniform); } set { Set(value); } }
        public bool AutoSize { get { return Get(false); } set { Set(value); } }
    }
}
