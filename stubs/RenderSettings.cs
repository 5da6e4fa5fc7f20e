// Stand-in for the dotImage SDK's PDF render settings: only whether annotations are drawn.
namespace Atalasoft.Imaging.Codec.Pdf {
    public enum AnnotationRenderSettings {
        RenderAll = 0,
        RenderNone = 1
    }

    public class RenderSettings {
        public AnnotationRenderSettings AnnotationSettings { get; set; }
    }
}
