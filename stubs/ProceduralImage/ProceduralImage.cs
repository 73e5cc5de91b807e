// Stand-in for ProceduralImage (UnityEngine.UI.ProceduralImage): an Image that keeps its corner radius; nothing is drawn.
namespace UnityEngine.UI.ProceduralImage
{
    public partial class ProceduralImage : Image
    {
        public float CornerRadius { get; set; }
    }
}
