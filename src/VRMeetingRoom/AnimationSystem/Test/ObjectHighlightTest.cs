/*
 * Each frame renders a ghost of _highlightObject at its own position and rotation through
 * AnimationGhostObjectRenderer, after Start has passed the object to Initialize.
 */
using UnityEngine;

namespace VRMeetingRoom.AnimationSystem.Test
{
    public class ObjectHighlightTest : MonoBehaviour
    {
        [SerializeField] private GameObject _highlightObject;
        [SerializeField] private AnimationGhostObjectRenderer _highlightRenderer;

        private void Start()
        {
            _highlightRenderer.Initialize(_highlightObject);
        }

        private void Update()
        {
            _highlightRenderer.DrawGhostObject(_highlightObject.transform.position, _highlightObject.transform.rotation);
        }
    }
}
