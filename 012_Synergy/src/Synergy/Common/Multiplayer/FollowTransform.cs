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
			// Components are mixed directly without normalizing, so freezing axes on a non-trivial
			// rotation gives a non-unit quaternion. W always comes from the target.
			Quaternion newRotation = new Quaternion(_freezeXRotation ? transform.rotation.x : _targetTransform.rotation.x,
				_freezeYRotation ? transform.rotation.y : _targetTransform.rotation.y,
				_freezeZRotation ? transform.rotation.z : _targetTransform.rotation.z,
				_targetTransform.rotation.w);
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
