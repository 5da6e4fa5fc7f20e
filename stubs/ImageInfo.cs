// Stand-in for the dotImage SDK's ImageInfo: only the frame count.
namespace Atalasoft.Imaging.Codec {
    public class ImageInfo {
        public int FrameCount { get; set; }
    }
}
