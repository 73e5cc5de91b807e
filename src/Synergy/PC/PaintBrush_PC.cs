/*
 * Drives the PC drawing pen from mouse and MRTK input. When the tool spawns, MRTK pointers are
 * disabled under a key built from this instance's id and the pen tip is set to puppeteered. From
 * then on, each frame raycasts from the mouse and passes the hit, plus any Projection2DSurface
 * under it, to the pen tip. Pressing and releasing the configured MRTK action activates and
 * deactivates both the pen tip and this brush. A right click starts a hide animation that moves
 * the pen toward a screen anchor while shrinking it, then destroys this object. OnDestroy
 * re-enables the pointers under the same key.
 */
using UnityEngine;
using BelvoTo.DrawingSynchronization;
using BelvoTo.Synergy.Common.MRTKIntegration;
using BelvoTo.Utilities;
using BelvoTo.XRCore;
using Microsoft.MixedReality.Toolkit;
using Microsoft.MixedReality.Toolkit.Input;
using Synergy.Common.Drawing;
using Synergy.SynergyAppState;

namespace Synergy.PC
{
    public class PaintBrush_PC : PaintBrushBase, IMixedRealityPointerHandler, IMixedRealityInputHandler
    {
        [SerializeField]
        private float _drawRaycastLength = 20f;
        [SerializeField]
        private LayerMask _drawRaycastMask = ~0;
        [SerializeField]
        private float _lerpSpeed = 3;
        [SerializeField]
        private float _scaleSpeed = 2;
        /// <summary>
        /// World-space distance past the camera's near plane at which the hide target is placed.
        /// </summary>
        [SerializeField]
        private float _lerpDepthOffset = 0.5f;
        [SerializeField]
        private MixedRealityInputAction activateAction;
        
        private DrawingPenTip _penTip;
        private bool _hidingPen;

        protected override void Start()
        {
            base.Start();

            // The brush's own collider is switched off, and nothing in this class turns it back
            // on.
            GetComponent<Collider>().enabled = false;

            // Registered as a global handler, so OnInputDown and OnInputUp receive the action
            // regardless of focus.
            CoreServices.InputSystem?.RegisterHandler<IMixedRealityInputHandler>(this);
        }

        protected override void OnToolSpawned(GameObject obj)
        {
            base.OnToolSpawned(obj);

            _toolWrapper.enabled = false;

            //Disable mrtk pointers
            MRTK_DisableAllPointers.DisablePointers($"paintbrush{GetInstanceID().ToString()}");

            _penTip = obj.GetComponent<DrawingPenTip>();
            _penTip.Puppeteered = true;
        }

        protected override void OnDestroy()
        {
            // While quitting, the pointers are not re-enabled and the input handler is not
            // unregistered.
            if (PlatformState.IsQuitting)
            {
                return;
            }
            
            base.OnDestroy();
            
            //Enable mrtk pointers
            MRTK_DisableAllPointers.EnablePointers($"paintbrush{GetInstanceID().ToString()}");

            CoreServices.InputSystem?.UnregisterHandler<IMixedRealityInputHandler>(this);

            if (_penTip != null)
            {
                _penTip.HideDrawingLock(); //hides drawing the line until it is back near the user
                _penTip.enabled = false;
            }
            
            base.OnDestroy();
        }

        private void Update()
        {
            if (_penTip == null)
            {
                return;
            }
            
            if (Input.GetMouseButtonDown(1))
            {
                _hidingPen = true;
            }
            
            if (_hidingPen && LerpBackToPosition != null)
            {
                // The x and y of LerpBackToPosition are read as screen pixels and placed just past
                // the near clip plane, so the pen flies toward that point on screen.
                var hideThisFrame = LerpPenToOrigin(_lerpSpeed, MonoSingleton<BaseXRDeviceManager>.Instance.CameraRigCamera.ScreenToWorldPoint(new Vector3(LerpBackToPosition.position.x, LerpBackToPosition.position.y,
                    MonoSingleton<BaseXRDeviceManager>.Instance.CameraRigCamera.nearClipPlane + _lerpDepthOffset)));
                var downScaleThisFrame = DownScalePen(_scaleSpeed);
                // Either step finishing ends the animation. At a lerp speed of 3 and 0.02 s
                // frames, the pen moves 0.06 units per frame until MoveTowards lands on the target
                // exactly.
                if (!hideThisFrame || !downScaleThisFrame)
                {
                    _hidingPen = false;
                    // Destroying the brush runs OnDestroy, which locks the pen tip's drawing and
                    // disables the pen tip.
                    Destroy(gameObject);
                }
                
                // Returning here skips drawing for every frame of the hide animation.
                return;
            }
            
            Projection2DSurface surface = null;
            var camRay = Camera.main.ScreenPointToRay(Input.mousePosition);
            bool hit = (Physics.Raycast(camRay, out var camHit, _drawRaycastLength, _drawRaycastMask));

            if (hit)
            {
                // The surface is searched among the hit object's children, so the collider can sit
                // on a parent of the Projection2DSurface.
                surface = camHit.transform.GetComponentInChildren<Projection2DSurface>();
            }
 
            // Called every frame, hit or not, so the pen tip also learns when the mouse points at
            // nothing.
            _penTip.UpdatePCMode(camRay, camHit, hit, surface);
        }
        
        private bool LerpPenToOrigin(float lerpSpeed, Vector3 target)
        {
            var active = true;
            var originalPos = _penTip.transform.position;
            _penTip.transform.position = Vector3.MoveTowards(originalPos,target,Time.deltaTime * lerpSpeed);
            
            if (_penTip.transform.position == target)
            {
                active = false;
            }
            return active;
        }

        private bool DownScalePen(float scaleSpeed)
        {
            var active = true;
            
            if (_penTip != null)
            {
                var originalScale = _penTip.transform.localScale;
                // With t = deltaTime × scaleSpeed, each frame removes a fraction of the scale: at
                // 0.02 s and speed 2 it loses 4% per frame. The scale only approaches zero, so
                // this ends once Vector3's approximate equality treats it as zero.
                _penTip.transform.localScale = Vector3.Lerp(originalScale, Vector3.zero, Time.deltaTime * scaleSpeed);
            
                if (_penTip.transform.localScale == Vector3.zero)
                {
                    active = false;
                }
            }
            
            return active;
        }

        public void OnPointerDown(MixedRealityPointerEventData eventData)
        {
            Debug.Log("OnPointerDown ");
        }

        public void OnPointerDragged(MixedRealityPointerEventData eventData)
        {
            Debug.Log("OnPointerDragged ");
        }

        public void OnPointerUp(MixedRealityPointerEventData eventData)
        {
            Debug.Log("OnPointerUp ");
        }

        public void OnPointerClicked(MixedRealityPointerEventData eventData)
        {
            Debug.Log("OnPointerClicked");
        }

        public void OnInputUp(InputEventData eventData)
        {
            // Only the configured activate action is handled; all other MRTK input actions are
            // ignored.
            if (eventData.MixedRealityInputAction.Id == activateAction.Id)
            {
                if (_penTip != null)
                {
                    _penTip.Deactivate();
                }
                
                Deactivate();
            }
        }

        public void OnInputDown(InputEventData eventData)
        {
            if (eventData.MixedRealityInputAction.Id == activateAction.Id)
            {
                if (_penTip != null)
                {
                    _penTip.Activate();
                }
                
                Activate();
            }
        }
    }
}
