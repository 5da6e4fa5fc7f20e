// Stand-in for the dotImage SDK's AtalaImage: holds a rendered bitmap and reads and writes it as PNG.
namespace Atalasoft.Imaging {
    using System;
    using System.IO;
    using SkiaSharp;

    public class AtalaImage {
        private readonly SKBitmap bitmap;

        public AtalaImage(Stream stream) : this(SKBitmap.Decode(stream)) {
        }

        internal AtalaImage(SKBitmap bitmap) {
            this.bitmap = bitmap ?? throw new ArgumentException("The stream holds no image");
        }

        public int Width => bitmap.Width;

        public int Height => bitmap.Height;

        public void Save(Stream stream) {
            bitmap.Encode(stream, SKEncodedImageFormat.Png, 100);
        }
    }
}
