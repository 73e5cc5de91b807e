// Stand-in for LeTai TranslucentImage and TrueShadow (a modified fork; members as the project calls them): the
// images and shadows keep their settings; no blur or shadow is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace LeTai.Asset.TranslucentImage
{
    public partial class TranslucentImage : Image
    {
        public enum EBorderStyle { StrongFresnel, BlueBorder, RedBorder, Colored }
        public enum EBorderWidth { Standard, Thin, Thick, Small }
        public enum EFallOffDistance { Standard, Thin, Small }

        public bool EnableTranslucency { get; set; } = true;
        public bool EnableBorder { get; set; } = true;
        public bool EnableGradient { get; set; } = true;
        public EBorderStyle BorderStyle { get; set; }
        public float BorderWidth { get; set; }
        public float FalloffDistance { get; set; }
        public float CornerRadius { get; set; }
        public float Vibrancy { get; set; }
        public bool MaterialDirty { get; set; }
    }

    public partial class BlurConfig : ScriptableObject { }

    public partial class ScalableBlurConfig : BlurConfig
    {
        public float Strength { get; set; }
    }

    public partial class TranslucentImageSource : MonoBehaviour
    {
        [SerializeField] BlurConfig blurConfig;
        public BlurConfig BlurConfig { get => blurConfig ? blurConfig : blurConfig = ScriptableObject.CreateInstance<ScalableBlurConfig>(); set => blurConfig = value; }
    }
}

namespace LeTai.TrueShadow
{
    public partial class TrueShadow : MonoBehaviour
    {
        public Color Color { get; set; } = new Color(0, 0, 0, 0.7f);
        public float OffsetDistance { get; set; } = 4;
        public float Size { get; set; } = 16;
        public float Spread { get; set; }
    }
}
