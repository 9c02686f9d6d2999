// Stand-in of the ImageTools library: ExtendedImage keeps the bytes it is given, decoders are
// registered by type, AnimatedImage shows an ExtendedImage. Nothing is decoded or drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace ImageTools
{
    public class ExtendedImage
    {
        public byte[] Bytes { get; private set; }

        public void SetSource(Stream stream)
        {
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            Bytes = ms.ToArray();
        }
    }
}

namespace ImageTools.IO
{
    public interface IImageDecoder { }

    public static class Decoders
    {
        internal static readonly List<Type> Registered = new List<Type>();

        public static void AddDecoder<TDecoder>() where TDecoder : IImageDecoder
        {
            lock (Registered) if (!Registered.Contains(typeof(TDecoder))) Registered.Add(typeof(TDecoder));
        }
    }
}

namespace ImageTools.IO.Gif
{
    public class GifDecoder : IImageDecoder { }
}

namespace ImageTools.Controls
{
    public class AnimatedImage : FrameworkElement
    {
        public ExtendedImage Source { get { return Get<ExtendedImage>(); } set { Set(value); } }
    }
}
