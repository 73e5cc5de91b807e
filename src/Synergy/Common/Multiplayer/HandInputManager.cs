/*
 * Singleton holding the left and right hand transforms; other code sets them through the setters,
 * and the properties stay null until then.
 */
using UnityEngine;
using BelvoTo.Utilities;

namespace Synergy.Common.Multiplayer
{
	public class HandInputManager : MonoSingleton<HandInputManager>
	{
		private Transform _leftHand;
		private Transform _rightHand;
		public Transform LeftHand => _leftHand;
		public Transform RightHand => _rightHand;

		public void SetLeftHand(Transform left)
		{
			_leftHand = left;
		}

		public void SetRightHand(Transform right)
		{
			_rightHand = right;
		}
	}
}
