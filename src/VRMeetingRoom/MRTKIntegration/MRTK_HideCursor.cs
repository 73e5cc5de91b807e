/*
 * Turns off every MeshRenderer in the serialized list once when the component starts; nothing in
 * this class turns them back on.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VRMeetingRoom.MRTKIntegration
{
    public class MRTK_HideCursor : MonoBehaviour
    {
        [SerializeField] private List<MeshRenderer> _renderersToHide = new List<MeshRenderer>();

        private void Start()
        {
            bool show = false;

            foreach (var renderer in _renderersToHide)
            {
                renderer.enabled = show;
            }
        }
    }
}
