/*
 * Each frame passes the positions and rotations of the assigned transforms, in array order, to
 * AnimationPathRenderer along with the smoothing flag, so moving the points redraws the path live.
 */
using System.Linq;
using UnityEngine;

namespace VRMeetingRoom.AnimationSystem.Test
{
    public class AnimationPathTest : MonoBehaviour
    {
        [SerializeField] private Transform[] _animationPoints;
        [SerializeField] private bool _smoothedPath = true;
        [SerializeField] private AnimationPathRenderer _pathRenderer;

        private void Update()
        {
            _pathRenderer.DrawPath(
                _animationPoints.Select(t => t.position).ToArray(),
                _animationPoints.Select(t => t.rotation).ToArray(),
                _smoothedPath
            );
        }
    }
}
