/*
 * Debug marker that, once given a target transform, copies the target's world pose onto itself
 * every frame and shows a text readout. The readout lists the target's world position and
 * rotation, the pose of the ContentSpaceManager master position, and the target's pose converted
 * by ContentSpaceManager.ToContentSpaceSpace at scale 1. It also shows the parent's name and a
 * running count of parent changes. When the target is destroyed or cleared, the marker destroys
 * its own GameObject.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem
{
    public class EnvDebugSphere : MonoBehaviour
    {
        [SerializeField] private Text _debugTextDisplay;

        private string _debugText;
        private bool _initialized;
        private Transform _envObject;
        private int _timesChangedParent;
        private Transform _prevParent;
        
        /// <summary>
        /// Must be called before Update does anything. Until then the component stays idle.
        /// </summary>
        public void SetupEnvDebug(Transform envMasterObject)
        {
            _envObject = envMasterObject;
            _initialized = true;
        }

        private void Update()
        {
            if (!_initialized)
            {
                return;
            }

            if (_envObject != null)
            {
                // _prevParent starts as null, so a target that is already parented at setup counts
                // one change on the first frame.
                if (_envObject.parent != _prevParent)
                {
                    _timesChangedParent++;
                    _prevParent = _envObject.parent;
                }

                transform.position = _envObject.position;
                transform.rotation = _envObject.rotation;
                
                _debugText = "Pos: " + _envObject.position;
                _debugText += Environment.NewLine + "Rot: " + _envObject.rotation;

                _debugText += Environment.NewLine + "M pos: " + MonoSingleton<ContentSpaceManager>.Instance.MasterPosition.transform.position;
                _debugText += Environment.NewLine + "M rot: " + MonoSingleton<ContentSpaceManager>.Instance.MasterPosition.transform.rotation;
                
                _debugText += Environment.NewLine;

                ContentSpaceManager.ToContentSpaceSpace(_envObject.position, _envObject.rotation, 1.0f,
                    out var contentSpacePos, out var contentSpaceQuaternion, out _);
                    
                _debugText += Environment.NewLine + "Ref pos: " + contentSpacePos;
                _debugText += Environment.NewLine + "Ref rot: " + contentSpaceQuaternion;
                
                _debugText += Environment.NewLine;

                if (_envObject.parent == null)
                {
                    _debugText += Environment.NewLine + "Parent: " + _envObject.parent;
                }
                else
                {
                    _debugText += Environment.NewLine + "Parent: " + _envObject.parent.name;
                }
                _debugText += Environment.NewLine + "Parent changes: " + _timesChangedParent;

                _debugTextDisplay.text = _debugText;
            }
            else
            {
                // Unity's null check also matches a destroyed Transform, so losing the target
                // removes this marker.
                Destroy(gameObject);
            }
        }
    }
}
