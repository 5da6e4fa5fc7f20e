// Stand-in for the dotImage SDK's PdfDecoder: hands the rendering on to PDFtoImage (PDFium and SkiaSharp).
namespace Atalasoft.Imaging.Codec.Pdf {
    using System;
    using System.Drawing;
    using System.IO;
    using PDFtoImage;

    public class PdfDecoder : IDisposable {
        /// <summary>
        /// Resolution in dpi
        /// </summary>
        public int Resolution { get; set; } = 96;

        public RenderSettings RenderSettings { get; set; }

        public string Password { get; set; }

        public ImageInfo GetImageInfo(Stream stream) {
            return new ImageInfo { FrameCount = Conversion.GetPageCount(stream, true, Password) };
        }

        public AtalaImage Read(Stream stream, int frameIndex, Action progress) {
            return new AtalaImage(Conversion.ToImage(stream, frameIndex, true, Password, new RenderOptions(Dpi: Resolution, WithAnnotations: WithAnnotations)));
        }

        /// <summary>
        /// Draws srcRect, in PDF points from the top left corner, scaled to scaledSize pixels
        /// </summary>
        public AtalaImage RasterizeScaledRegion(Stream stream, int frameIndex, Rectangle srcRect, Size scaledSize, Action progress) {
            var options = new RenderOptions(Width: scaledSize.Width, Height: scaledSize.Height, WithAnnotations: WithAnnotations, Bounds: srcRect, DpiRelativeToBounds: true);
            return new AtalaImage(Conversion.ToImage(stream, frameIndex, true, Password, options));
        }

        private bool WithAnnotations => RenderSettings == null || RenderSettings.AnnotationSettings != AnnotationRenderSettings.RenderNone;

        public void Dispose() {
        }
    }
}
