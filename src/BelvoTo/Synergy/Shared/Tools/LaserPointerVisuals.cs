/*
 * Draws a laser beam and a reticle from a pointer origin. While the beam is active, Update
 * raycasts each frame, places and turns the reticle at the hit point (or 100 units out on a miss)
 * and records the beam end; LateUpdate then stretches the beam mesh from its parent to that end.
 * Colors go to per-renderer material copies. The master client destroys this networked object if
 * it has no owner after a remote player leaves.
 */
using System;
using Photon.Pun;
using UnityEngine;
using BelvoTo.Multiplayer;

namespace BelvoTo.Synergy.Shared.Tools
{
    public class LaserPointerVisuals : MonoBehaviour
    {
        [Header("Customization"), SerializeField]
        private LayerMask _layerMask = new LayerMask();

        [SerializeField] 
        private float _reticleSize = 1f;
        [SerializeField] 
        private float _beamWidth = 0.02f;
        [SerializeField] 
        private Transform _pointerOrigin = default;
        [SerializeField] 
        private Transform _graphicChild = default;
        [SerializeField] 
        private Transform _reticle = default;
        [SerializeField] 
        private Texture _reticleTexture = default;
        [SerializeField]
        private Color _ownerColor;
        [SerializeField] 
        private Material _additionalMaterial = default;
        [SerializeField] 
        private GameObject _laserPointerModel;
        /// <summary>
        /// Range of the factor the reticle base scale is multiplied by, taken from the hit
        /// distance.
        /// </summary>
        private const float MinSize = 0.3f;
        private const float MaxSize = 1f;
        private Material _beamMaterial;
        private Material _reticleMaterial;
        /// <summary>
        /// The inspector color's alpha, reapplied by SetBeamColor so a new color never changes
        /// transparency.
        /// </summary>
        private float _originalAlpha;
        /// <summary>
        /// Already multiplied by _reticleSize.
        /// </summary>
        private Vector3 _reticleOriginalScale;
        /// <summary>
        /// Written by Update and read by LateUpdate; keeps its last value while the beam is
        /// inactive.
        /// </summary>
        private Vector3 _beamPosition;
        private IMatchMaker _imatchMaker;
        private PhotonView _photonView;

        public bool beamActive
        {
            get;
            private set;
        }

        private void Awake()
        {
            // Renderer.material gives this renderer its own material copy, so color changes don't
            // reach other objects sharing the material.
            _beamMaterial = _graphicChild.GetComponentInChildren<Renderer>().material;
            _reticleMaterial = _reticle.GetComponent<Renderer>().material;
            _reticleOriginalScale = _reticle.localScale * _reticleSize;
            _reticleMaterial.mainTexture = _reticleTexture;
            _originalAlpha = _ownerColor.a;
            _beamMaterial.color = _ownerColor;
            _reticleMaterial.color = _ownerColor;
            _photonView = GetComponent<PhotonView>();
            _imatchMaker = MatchMakerReference.Implementation;
            // Removed again in OnDestroy.
            _imatchMaker.EventRemotePlayerLeftRoom += IMathchMaker_EventRemotePlayerLeftRoom;
        }

        private void Update()
        {
            if (beamActive == false)
            {
                return;
            }

            float distance;
            Vector3 normal;
            Vector3 reticlePoint;
            if (Physics.Raycast(_pointerOrigin.position, _pointerOrigin.forward, out var hitInfo, 100f, _layerMask))
            {
                distance = Vector3.Distance(_pointerOrigin.position, hitInfo.point);

                // Negating the normal turns the reticle's forward into the surface.
                normal = -hitInfo.normal;
                reticlePoint = hitInfo.point;
            }
            else
            {
                distance = 100;
                normal = (_pointerOrigin.forward * -1);
                // On a miss this is 100 units along the forward from the pointer.
                reticlePoint = _pointerOrigin.position + _pointerOrigin.forward * distance;
            }

            _beamPosition = _pointerOrigin.position + _pointerOrigin.forward * distance;

            // Example: distance 0.5 gives 0.5 times the base scale, 0.1 gives 0.3 times and 100
            // gives 1 times.
            if (distance > MinSize && distance < MaxSize)
            {
                _reticle.localScale = _reticleOriginalScale * distance;
            }
            else if (distance < MinSize)
            {
                _reticle.localScale = _reticleOriginalScale * MinSize;
            }
            else if (distance > MaxSize)
            {
                _reticle.localScale = _reticleOriginalScale * MaxSize;
            }

            _reticle.rotation = Quaternion.LookRotation(normal);
            _reticle.position = reticlePoint;
        }

        private void LateUpdate()
        {
            // The child is moved half the length along its parent's local forward and scaled to
            // the full length in z, so a unit mesh centered on its origin spans from the parent to
            // the beam end.
            Vector3 worldPosition = _graphicChild.parent.position;
            Vector3 pointToEnd = _beamPosition - worldPosition;

            // A zero length leaves the beam as it was.
            if (pointToEnd.magnitude <= 0)
            {
                return;
            }
            
            float pointToEndMagnitude = pointToEnd.magnitude;
            _graphicChild.localPosition = Vector3.forward * (pointToEndMagnitude * 0.5f);
            _graphicChild.localScale = new Vector3(_beamWidth, _beamWidth, pointToEndMagnitude);
        }

        private void OnDestroy()
        {
            if (_imatchMaker != null)
            {
                _imatchMaker.EventRemotePlayerLeftRoom -= IMathchMaker_EventRemotePlayerLeftRoom;
            }
        }

        public (Color color, bool beamActive) GetBeamStateDouple()
        {
            return (_ownerColor,beamActive);
        }

        /// <summary>
        /// The stored alpha replaces the new color's alpha. The _BaseColor property is set as well
        /// as .color, for shaders that read it instead of the main color.
        /// </summary>
        public void SetBeamColor(Color color)
        {
            _ownerColor = color;
            _ownerColor.a = _originalAlpha;
            _beamMaterial.color = _ownerColor;
            _beamMaterial.SetColor("_BaseColor", _ownerColor);
            _reticleMaterial.color = _ownerColor;
        }

        /// <summary>
        /// Update skips all work while this is false.
        /// </summary>
        public void SetBeamActive(bool beamState)
        {
            beamActive = beamState;
            _graphicChild.gameObject.SetActive(beamState);
            _reticle.gameObject.SetActive(beamState);
        }

        public void SetModelActive(bool active)
        {
            _laserPointerModel.SetActive(active);
        }

        public bool GetBeamState()
        {
            return beamActive;
        }

        /// <summary>
        /// Puts _additionalMaterial first and shifts the rest along, e.g. 2 materials become 3;
        /// each call adds one more copy.
        /// </summary>
        public void ActivateAdditionalMaterial()
        {
            if (_additionalMaterial == null || _laserPointerModel == null)
                return;

            MeshRenderer renderer = _laserPointerModel.GetComponent<MeshRenderer>();

            if (renderer != null)
            {
                Material[] originalMaterials = renderer.materials;
                Material[] materials = new Material[originalMaterials.Length + 1];
                materials[0] = _additionalMaterial;

                for (int i = 1; i < originalMaterials.Length + 1; i++)
                {
                    materials[i] = originalMaterials[i - 1];
                }

                renderer.materials = materials;
            }
        }

        public void RotateLaserPointerOnHL(bool left)
        {
            if (_laserPointerModel == null)
                return;
            
            Vector3 rightOrLeftRotation = _laserPointerModel.transform.localRotation.eulerAngles;
            // Only the local X angle changes: -180 for left, 0 otherwise; Y and Z are kept.
            rightOrLeftRotation.x =  left ? -180 : 0;
            _laserPointerModel.transform.localRotation = Quaternion.Euler(rightOrLeftRotation);
        }

        /// <summary>
        /// Ignores which player left. Only the master client acts, and only on an object whose
        /// PhotonView has no owner; if the network destroy throws, the object is destroyed locally.
        /// </summary>
        private void IMathchMaker_EventRemotePlayerLeftRoom(string id, string displayName)
        {
            if (PhotonNetwork.IsMasterClient && _photonView.Owner == null)
            {
                try
                {
                    PhotonNetwork.Destroy(this.gameObject);
                }
                catch(Exception e)
                {
                    Debug.LogError("LaserPointerBeam: Exception trying to self destroy photon object'"+this.gameObject.name+"': "+e.Message);
                    Destroy(this.gameObject);
                }
            }
        }
    }
}
