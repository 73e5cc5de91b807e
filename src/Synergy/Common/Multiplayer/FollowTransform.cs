using UnityEngine;
using Photon.Pun;

namespace Synergy.Common.Multiplayer
{
	public class FollowTransform : MonoBehaviour
	{
		[SerializeField] protected Transform _targetTransform;
		[SerializeField] private bool _freezeXRotation;
		[SerializeField] private bool _freezeYRotation;
		[SerializeField] private bool _freezeZRotation;

		protected virtual void Update()
		{
			if (_targetTransform == null)
			{
				return;
			}

			transform.position = _targetTransform.position;
			// Euler angles are mixed per axis, so frozen axes keep their current angle
			// and the result is always a valid rotation.
			Vector3 currentEuler = transform.eulerAngles;
			Vector3 targetEuler = _targetTransform.eulerAngles;
			Quaternion newRotation = Quaternion.Euler(_freezeXRotation ? currentEuler.x : targetEuler.x,
				_freezeYRotation ? currentEuler.y : targetEuler.y,
				_freezeZRotation ? currentEuler.z : targetEuler.z);
			transform.rotation = newRotation;
		}

		public Transform GetTargetTransform()
		{
			return _targetTransform;
		}

		public void SetTargetTransform(Transform target)
		{
			_targetTransform = target;
		}
	}
}
