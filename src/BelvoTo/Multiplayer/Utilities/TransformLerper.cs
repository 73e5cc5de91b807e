/*
 * Synchronises a transform's local position, rotation and scale over a PhotonView, and optionally
 * a Rigidbody's gravity, kinematic and constraint settings. The owner writes its current values in
 * OnPhotonSerializeView and resets its stored values to the live transform each frame. Other
 * clients store each packet as the new target and remember their current pose as the start. In
 * Update they move between the two by the fraction LerpCalculator reports, or jump straight to the
 * target, chosen per channel. Serialization only runs when this component is listed among the
 * PhotonView's observed components.
 */
using Photon.Pun;
using UnityEngine;

namespace BelvoTo.Multiplayer.Utilities
{
	[RequireComponent(typeof(PhotonView))]
	public class TransformLerper : MonoBehaviourPun, IPunObservable
	{
		/// <summary>
		/// Set per channel: None leaves the local value alone, Instant snaps to the latest received
		/// value, and Interpolate blends from the pose at packet arrival toward that value.
		/// </summary>
		public enum InterpolationType
		{
			None,
			Instant,
			Interpolate
		}

		[Tooltip("Optional: If no transform is set the transform of \"this\" gameobject will be used.")]
		[SerializeField] private Transform _transformToUpdate;

		[Header("Sync Values")] 
		[SerializeField] private InterpolationType _positionSyncType;
		[SerializeField] private InterpolationType _rotationSyncType;
		[SerializeField] private InterpolationType _scaleSyncType;
		[SerializeField] private bool _syncRigidbody = false;


		private Vector3 _latestCorrectPos;
		private Vector3 _onUpdatePos;
    
		private Quaternion _onUpdateRot;
		private Quaternion _latestCorrectRot;

		private Vector3 _latestCorrectScale;
		private Vector3 _onUpdateScale;


		private LerpCalculator _lerpCalculator;
		private Rigidbody _rigidbody;

		/// <summary>
		/// Runs in the editor and only warns when this component is missing from its PhotonView's
		/// observed components; it changes nothing.
		/// </summary>
		private void OnValidate()
		{
			bool foundThis = false;
			foreach( var p in photonView.ObservedComponents )
			{
				if( p == this )
				{
					foundThis = true;
					break;
				}
			}

			if( !foundThis )
			{
				Debug.LogWarning( GetType().Name + " on " + gameObject.name + " is not set as an Observed Component on PhotonView and will not work!", this );
			}
		}

		private void Awake()
		{
			if( _transformToUpdate == null )
			{
				// This fallback keeps _transformToUpdate non-null for all later code.
				_transformToUpdate = transform;
			}

			_lerpCalculator = new LerpCalculator();
			ResetToTransformValues();
			// The search includes children, so the Rigidbody may belong to a child object rather
			// than to _transformToUpdate.
			_rigidbody = GetComponentInChildren<Rigidbody>();
		}

		private void ResetToTransformValues()
		{
			// Start and target are both set to the current values, so any blend between them
			// leaves the transform where it is.
			_latestCorrectPos = _transformToUpdate.transform.localPosition;
			_latestCorrectRot = _transformToUpdate.localRotation;
			_latestCorrectScale = _transformToUpdate.localScale;
			
			_onUpdatePos = _transformToUpdate.transform.localPosition;
			_onUpdateRot = _transformToUpdate.localRotation;
			_onUpdateScale = _transformToUpdate.localScale;
		}

		private void Update()
		{
			if( photonView.IsMine )
			{
				// Keeps the owner's stored values equal to its live transform, so they never lag
				// behind what it sends.
				ResetToTransformValues();
			}
			else
			{
				// t rises from 0 just after a packet to 1 about one average interval later. With
				// packets every 0.1 s, 0.05 s after one arrives the object is halfway from its
				// pose at arrival to the received target.
				float t = _lerpCalculator.GetScalar();

				if( _positionSyncType == InterpolationType.Interpolate )
				{
					_transformToUpdate.localPosition = Vector3.Lerp( _onUpdatePos, _latestCorrectPos, t );
				}
				else if( _positionSyncType == InterpolationType.Instant )
				{
					_transformToUpdate.localPosition = _latestCorrectPos;
				}

				if (_rotationSyncType == InterpolationType.Interpolate)
				{
					_transformToUpdate.localRotation = Quaternion.Lerp(_onUpdateRot, _latestCorrectRot, t);
				}
				else if( _rotationSyncType == InterpolationType.Instant )
				{
					_transformToUpdate.localRotation = _latestCorrectRot;
				}

				if (_scaleSyncType == InterpolationType.Interpolate)
				{
					_transformToUpdate.localScale = Vector3.Lerp(_onUpdateScale, _latestCorrectScale, t);
				}
				else if( _scaleSyncType == InterpolationType.Instant )
				{
					_transformToUpdate.localScale = _latestCorrectScale;
				}
			}
		}

		public void OnPhotonSerializeView( PhotonStream stream, PhotonMessageInfo info )
		{
			if( stream.IsWriting )
			{
				// Sending a packet
				Vector3 pos = _transformToUpdate.localPosition;
				Quaternion rot = _transformToUpdate.localRotation;
				Vector3 scale = _transformToUpdate.localScale;
				
				SerializeTransform( stream, ref pos, ref rot, ref scale );

				// A bool is always written here, so the reader knows whether rigidbody fields
				// follow. The stream order is position, rotation, scale, the flag, then gravity,
				// kinematic and constraints when present.
				if( _rigidbody != null && _syncRigidbody && photonView.IsMine )
				{
					stream.SendNext(true);
					bool UseGravity= _rigidbody.useGravity;
					bool isKinematic = _rigidbody.isKinematic;
					int Constraints = (int)_rigidbody.constraints;
					
					stream.Serialize(ref UseGravity);
					stream.Serialize(ref isKinematic);
					stream.Serialize(ref Constraints);
				}else
				{
					stream.SendNext(false);
				}
			}
			else
			{
				// Receiving a packet
				Vector3 pos = Vector3.zero;
				// These starting values only satisfy the ref parameters; reading overwrites them.
				Quaternion rot = Quaternion.identity;
				Vector3 scale = Vector3.zero;
				
				SerializeTransform( stream, ref pos, ref rot, ref scale );
            
				_latestCorrectPos = pos;
				_latestCorrectRot = rot;
				_latestCorrectScale = scale;
				
				// The pose at arrival becomes the start point, not the previous target, so a blend
				// cut short by a new packet carries on from where the object is.
				_onUpdatePos = _transformToUpdate.localPosition;
				_onUpdateRot = _transformToUpdate.localRotation;
				_onUpdateScale = _transformToUpdate.localScale;

				bool hasRigidbody = (bool)stream.ReceiveNext();
				
				// The three fields are read whenever the sender included them, even if this side
				// does not apply them, so reading stays in step with the stream's layout.
				if( hasRigidbody )
				{
					bool UseGravity = false;
					bool isKinematic = false;
					int Constraints = 0;
					
					stream.Serialize(ref UseGravity);
					stream.Serialize(ref isKinematic);
					stream.Serialize(ref Constraints);

					if( _rigidbody != null && _syncRigidbody )
					{
						_rigidbody.useGravity = UseGravity;
						_rigidbody.isKinematic = isKinematic;
						_rigidbody.constraints = (RigidbodyConstraints)Constraints;
					}
				}
			}

			// Runs on both the sending and receiving sides, so each packet restarts the interval
			// that GetScalar measures from.
			if( _lerpCalculator != null )
			{
				_lerpCalculator.UpdateInterval();
			}
		}

		/// <summary>
		/// Reading and writing use this same method in the same order, so the order here sets the
		/// stream layout for both directions.
		/// </summary>
		private static void SerializeTransform( PhotonStream stream, ref Vector3 pos, ref Quaternion rot, ref Vector3 scale )
		{
			stream.Serialize( ref pos );
			stream.Serialize( ref rot );
			stream.Serialize( ref scale );
		}

		/// <summary>
		/// Sets the stored start and target to the current transform and restarts the interval
		/// clock. On a remote copy this holds the object in place until the next packet arrives.
		/// </summary>
		public void UpdateTransformInstantly() {
			ResetToTransformValues();
			if (_lerpCalculator != null) {
				_lerpCalculator.UpdateInterval();
			}
		}
	}
}
