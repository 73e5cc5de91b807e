// Stand-in for AVPro Video (RenderHeads.Media.AVProVideo): the media player component the video viewer enables; it
// decodes and shows nothing.
using UnityEngine;

namespace RenderHeads.Media.AVProVideo
{
    public class MediaPlayer : MonoBehaviour { }
}
