// Stand-in of System.Windows.Media.Imaging: bitmaps keep their bytes (downloaded through the real
// web stack, or read from the app's resources, the isolated store or a stream) and raise
// ImageOpened/ImageFailed on the UI thread. Nothing is decoded or drawn; sizes come from headers.
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Threading;

namespace System.Windows.Media.Imaging
{
    public enum BitmapCreateOptions { None = 0, DelayCreation = 2 }

    public abstract class BitmapSource : ImageSource
    {
        internal byte[] Bytes;

        public int PixelWidth { get; protected set; }
        public int PixelHeight { get; protected set; }

        public virtual void SetSource(Stream streamSource)
        {
            var ms = new MemoryStream();
            streamSource.CopyTo(ms);
            Take(ms.ToArray());
        }

        internal void Take(byte[] bytes)
        {
            Bytes = bytes;
            int w, h;
            if (ImageSize.Read(bytes, out w, out h)) { PixelWidth = w; PixelHeight = h; }
        }
    }

    public sealed class BitmapImage : BitmapSource
    {
        private int _load;

        public BitmapImage() { }
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }

        public event EventHandler<RoutedEventArgs> ImageOpened;
        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;

        public BitmapCreateOptions CreateOptions { get { return Get(BitmapCreateOptions.DelayCreation); } set { Set(value); } }

        public Uri UriSource
        {
            get { return Get<Uri>(); }
            // Loading starts as soon as UriSource is set, whatever CreateOptions holds; in
            // Silverlight, DelayCreation, the default, holds the load back until the image is
            // used.
            set { Set(value); if (value != null) Load(value); }
        }

        public override void SetSource(Stream streamSource)
        {
            Interlocked.Increment(ref _load);
            base.SetSource(streamSource);
        }

        private void Load(Uri uri)
        {
            int load = Interlocked.Increment(ref _load);
            Action<byte[], Exception> done = (bytes, error) => Dispatcher.BeginInvoke(new Action(() => {
                if (load != _load) return;
                if (error == null && bytes == null) error = new Exception("AG_E_NETWORK_ERROR");
                if (error != null) { if (ImageFailed != null) ImageFailed(this, new ExceptionRoutedEventArgs(error) { OriginalSource = this }); return; }
                Take(bytes);
                if (ImageOpened != null) ImageOpened(this, new RoutedEventArgs { OriginalSource = this });
            }));
            if (uri.IsAbsoluteUri && (uri.Scheme == "http" || uri.Scheme == "https")) {
                ThreadPool.QueueUserWorkItem(_ => {
                    try {
                        var req = (HttpWebRequest)WebRequest.Create(uri);
                        using (var resp = req.GetResponse())
                        using (Stream s = resp.GetResponseStream()) {
                            var ms = new MemoryStream();
                            s.CopyTo(ms);
                            done(ms.ToArray(), null);
                        }
                    } catch (Exception e) {
                        done(null, e);
                    }
                });
                return;
            }
            Dispatcher.BeginInvoke(new Action(() => {
                try { done(ReadLocal(uri), null); } catch (Exception e) { done(null, e); }
            }));
        }

        // isostore:/path from the isolated store; other relative or pack uris from the app's resources.
        private static byte[] ReadLocal(Uri uri)
        {
            string s = uri.OriginalString;
            var ms = new MemoryStream();
            if (s.StartsWith("isostore:", StringComparison.OrdinalIgnoreCase)) {
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                using (var f = store.OpenFile(s.Substring(9).TrimStart('/'), FileMode.Open, FileAccess.Read)) f.CopyTo(ms);
                return ms.ToArray();
            }
            if (uri.IsAbsoluteUri && uri.IsFile) return File.ReadAllBytes(uri.LocalPath);
            Resources.StreamResourceInfo info = Application.GetResourceStream(new Uri(s, UriKind.Relative));
            if (info == null) return null;
            using (info.Stream) info.Stream.CopyTo(ms);
            return ms.ToArray();
        }
    }

    public sealed class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight) { PixelWidth = pixelWidth; PixelHeight = pixelHeight; }
        public WriteableBitmap(BitmapSource source) : this(source.PixelWidth, source.PixelHeight) { Bytes = source.Bytes; }

        // Nothing is drawn.
        public void Render(UIElement element, Transform transform) { }
        public void Invalidate() { }
    }

    public static class Extensions
    {
        // Writes a blank (mid-grey) baseline JPEG of the asked size.
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            // The bitmap's content and the orientation and quality arguments are ignored; the real
            // SaveJpeg encodes the bitmap's pixels, scaled to the asked size, at the given
            // quality.
            byte[] jpeg = BlankJpeg.Make(targetWidth, targetHeight);
            targetStream.Write(jpeg, 0, jpeg.Length);
        }
    }

    internal static class BlankJpeg
    {
        // One grey component; each 8x8 block is DC difference 0 then end-of-block, with one-code
        // Huffman tables, so the scan is two zero bits per block.
        internal static byte[] Make(int width, int height)
        {
            var o = new MemoryStream();
            Action<byte[]> w = b => o.Write(b, 0, b.Length);
            w(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 16, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0 });
            w(new byte[] { 0xFF, 0xDB, 0, 67, 0 });
            for (int i = 0; i < 64; i++) o.WriteByte(1);
            w(new byte[] { 0xFF, 0xC0, 0, 11, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 1, 1, 0x11, 0 });
            foreach (byte cls in new byte[] { 0x00, 0x10 }) {
                w(new byte[] { 0xFF, 0xC4, 0, 20, cls, 1 });
                w(new byte[15]);
                o.WriteByte(0);
            }
            w(new byte[] { 0xFF, 0xDA, 0, 8, 1, 1, 0, 0, 63, 0 });
            long blocks = (long)((width + 7) / 8) * ((height + 7) / 8);
            long bits = blocks * 2;
            w(new byte[bits / 8]);
            if (bits % 8 != 0) o.WriteByte((byte)(0xFF >> (int)(bits % 8)));
            w(new byte[] { 0xFF, 0xD9 });
            return o.ToArray();
        }
    }

    // Width and height from a PNG, GIF or JPEG header.
    internal static class ImageSize
    {
        internal static bool Read(byte[] b, out int w, out int h)
        {
            w = h = 0;
            if (b == null || b.Length < 24) return false;
            if (b[0] == 0x89 && b[1] == 'P') { w = Big(b, 16, 4); h = Big(b, 20, 4); return true; }
            if (b[0] == 'G' && b[1] == 'I') { w = b[6] | b[7] << 8; h = b[8] | b[9] << 8; return true; }
            if (b[0] == 0xFF && b[1] == 0xD8) {
                int i = 2;
                while (i + 9 < b.Length && b[i] == 0xFF) {
                    byte m = b[i + 1];
                    if (m >= 0xC0 && m <= 0xC3) { h = Big(b, i + 5, 2); w = Big(b, i + 7, 2); return true; }
                    i += 2 + Big(b, i + 2, 2);
                }
            }
            return false;
        }

        private static int Big(byte[] b, int at, int n)
        {
            int v = 0;
            for (int i = 0; i < n; i++) v = v << 8 | b[at + i];
            return v;
        }
    }
}
