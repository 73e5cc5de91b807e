/*
 * Draws the teleport reticle at the pointer's hit point. SetToSetting works out a target position,
 * rotation and scale from the hit point, the surface normal and the setting, and can size the
 * reticle by distance or turn it to face the camera. LateUpdate applies the stored targets to the
 * graphic every frame.
 */
using UnityEngine;
using BelvoTo.Utilities;

namespace BelvoTo.XRCore.Teleport
{
    public class Reticle : PointerGraphic
    {
        [SerializeField]
        [Tooltip("If scaled based on distance, this is the the distance at which the reticle will reach its setting-size.")] 
        private float _maxDistanceScaleInfluence = 20;

        [SerializeField]
        [Tooltip("If scaled based on distance is enabled, this is the minimum scale factor which can be applied to the reticle size")] 
        [Range(.01f, 1f)]
        private float _minDistanceScale = .1f;

        [SerializeField] 
        [Tooltip("Enable this to make the reticle scale based on distance. This can help making the reticle become smaller while interacting with elements that are very close in world-space.")] 
        private bool _scaleBasedOnDistance;

        private Vector3 _positionTarget;
        private Quaternion _rotationTarget;

        private void OnValidate()
        {
            // Keeps the divisor in the distance scaling positive.
            if (_maxDistanceScaleInfluence <= 0)
            {
                Debug.LogWarning("Max Distance Scale Influence cannot be equal to, or less than 0", this);
                _maxDistanceScaleInfluence = 20;
            }
        }
        
        protected override void SetToSetting(ModeSetting setting)
        {
            graphicChildObject.SetActive(setting.on);
            if (!setting.on) return;
            _positionTarget = position;
            var scale = setting.width;
            var toward = position - graphicChild.parent.position;

            // Within 1 cm of the parent, the position target is already updated, but rotation,
            // scale and color keep their previous values.
            if (toward.magnitude < 0.01f)
                return;

            // Handle scale on distance
            if (_scaleBasedOnDistance)
            {
                // For example, at 5 m with an influence distance of 20, the factor is 0.25, so a
                // width of 0.2 gives 0.05. At 1 m the factor is 0.05, which is raised to the
                // minimum of 0.1.
                var scaleFactor = toward.magnitude / _maxDistanceScaleInfluence;
                scaleFactor = Mathf.Clamp(scaleFactor, _minDistanceScale, 1f);
                scale *= scaleFactor;
            }
            toward = toward.normalized;
            if (normal.magnitude < 0.01f)
            {
                normal = -toward; // If no normal, then set normal straight back toward the origin
            }
            var u = Vector3.up;

            // Builds the axes from the camera: testDir points back at the camera, and crossing it
            // with world up gives a horizontal axis. When the camera looks almost straight up or
            // down, the camera's right axis is used instead.
            if (setting.forceFaceCamera)
            {
                var camTransform = MonoSingleton<BaseXRDeviceManager>.Instance.CameraRigCamera.gameObject.transform;
                if (camTransform != null)
                {
                    var testDir = -camTransform.forward;
                    var testDirCross = Vector3.Cross(testDir, Vector3.up);

                    if (testDirCross.magnitude < 0.1f)
                        testDirCross = camTransform.right;

                    toward = Vector3.Cross(testDirCross, testDir);
                    u = Vector3.Cross(toward, testDirCross);
                }
            }
            else if (normal.y > 0.707)
            {
                // normal is up-ish
                var uu = Vector3.Cross(normal, toward);
                if (uu.magnitude < 0.01)
                {
                    uu = Vector3.Cross(normal, Vector3.up);
                    if (uu.magnitude < 0.01)
                    {
                        uu = Vector3.right;
                    }
                }
                // Gives an up direction that lies in the surface and leans along the pointing
                // direction. The fallbacks use world up and then world right when the cross
                // products vanish.
                toward = Vector3.Cross(uu, normal);
            }
            else
            {
                // normal not up, so u points upward
                toward = Vector3.up;
                // On steep surfaces, world up projected into the surface plane becomes the
                // reticle's up, and the normal becomes u.
                toward = Vector3.Cross(Vector3.Cross(normal, toward), normal);
                u = normal;
            }
            
            // draw debug lines for normal and up
            
            Debug.DrawLine(position, position + normal, Color.red);
            Debug.DrawLine(position, position + toward, Color.green);        
            
            // The reticle's forward points against u, that is into the surface, with its up along
            // toward.
            _rotationTarget = Quaternion.LookRotation(-u, toward);
            graphicChild.localScale = new Vector3(scale, scale, scale);
            
            graphicChildMat.color = setting.color;
            graphicChildMat.mainTexture = setting.texture;
        }

        private void LateUpdate()
        {
            // The targets are applied every frame, after any other movement that frame.
            graphicChild.position = _positionTarget;
            graphicChild.rotation = _rotationTarget;
        }
    }
}
