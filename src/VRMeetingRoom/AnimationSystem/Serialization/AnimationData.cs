/*
 * Holds one recorded animation: its identity, timing flags, easing and its position and rotation
 * keyframe lists. The lists are not serialized directly. Before serialization they are encoded
 * into byte arrays through JsonHelper, and after deserialization they are rebuilt from those
 * arrays. SetKeyframes and SetDuration raise AnimationChangedEvent so an owner such as
 * AnimationFile can track edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using BelvoTo.UnityUtil;
using VRMeetingRoom.AnimationSystem.Easing;

namespace VRMeetingRoom.AnimationSystem.Serialization
{
	[Serializable]
	public class AnimationData
	{
		public Guid AnimationId;
		public string AnimationTitle;
		public float DurationSeconds;
		public bool IsSmoothed;
		public bool IsLooping;
		public bool AutoPlayEnabled;
		public EasingFunction.Ease EasingMode;
		/// <summary>
		/// Equals reads both lists at the same index, so they are kept the same length. They are
		/// stored only through PositionKeyData and RotationKeyData.
		/// </summary>
		[NonSerialized] public List<Vector3> PositionKeys;
		[NonSerialized] public List<Quaternion> RotationKeys;
		public float AnimationOrientationDataX;
		public float AnimationOrientationDataY;
		public float AnimationOrientationDataZ;
		public float AnimationOrientationDataW;
		public byte[] PositionKeyData;
		public byte[] RotationKeyData;

		public event Action AnimationChangedEvent;

		/// <summary>
		/// Does not raise AnimationChangedEvent. The arrays are copied into new lists, so later
		/// edits to the arrays don't reach the instance, and ToList throws if either array is null.
		/// </summary>
		public static AnimationData CreateNew(Guid animationId, string animationTitle, Vector3[] positionKeys, Quaternion[] rotationKeys, float durationSeconds)
		{
			var animData = new AnimationData()
			{
				AnimationId = animationId,
				AnimationTitle = animationTitle,
				PositionKeys = positionKeys.ToList(),
				RotationKeys = rotationKeys.ToList(),
				DurationSeconds = durationSeconds,
			};
			return animData;
		}

		public void SetKeyframes(Vector3[] positionKeys, Quaternion[] rotationKeys)
		{
			PositionKeys = positionKeys.ToList();
			RotationKeys = rotationKeys.ToList();
			AnimationChangedEvent?.Invoke();
		}

		public void SetDuration(float seconds)
		{
			DurationSeconds = seconds;
			AnimationChangedEvent?.Invoke();
		}

		/// <summary>
		/// Equal when the titles match, the PositionKeys counts match and the first 30 position and
		/// rotation keys match exactly. Id, duration, flags and keys past index 29 are ignored, so
		/// two 100-key animations that differ only at key 50 compare equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is AnimationData other)) return false;
			if (AnimationTitle != other.AnimationTitle) return false;
			if (PositionKeys.Count != other.PositionKeys.Count) return false;

			var loopTo = Mathf.Min(30, PositionKeys.Count);
			for (var i = 0; i < loopTo; i++)
			{
				if (PositionKeys[i] != other.PositionKeys[i]) return false;
				if (RotationKeys[i] != other.RotationKeys[i]) return false;
			}

			return true;
		}

		/// <summary>
		/// Runs before serialization. If a list is null or empty, the error is logged and the
		/// matching byte array keeps whatever it held before.
		/// </summary>
		[System.Runtime.Serialization.OnSerializing]
		private void PrepareSerialization(System.Runtime.Serialization.StreamingContext context)
		{
			if (PositionKeys == null || PositionKeys.Count == 0)
			{
				Debug.LogError("AnimationData: Serializing null or empty PositionKeys");
			}
			else
			{
				PositionKeyData = JsonHelper.ToJsonBytes(PositionKeys);
			}

			if (RotationKeys == null || RotationKeys.Count == 0)
			{
				Debug.LogError("AnimationData: Serializing null or empty RotationKeys");
			}
			else
			{
				RotationKeyData = JsonHelper.ToJsonBytes(RotationKeys);
			}
		}

		/// <summary>
		/// After this runs, both lists are non-null, because missing byte data gives an empty list
		/// and a logged error.
		/// </summary>
		[System.Runtime.Serialization.OnDeserialized]
		private void DeserializeValues(System.Runtime.Serialization.StreamingContext context)
		{
			if (PositionKeyData != null)
			{
				PositionKeys = JsonHelper.FromJsonBytes<List<Vector3>>(PositionKeyData);
				if (PositionKeys.Count == 0)
				{
					Debug.LogError("AnimationData: Has empty PositionKeys after deserialization");
				}
			}
			else
			{
				Debug.LogError("AnimationData: PositionKeyData was null, creating empty array during deserialization");
				PositionKeys = new List<Vector3>();
			}

			if (RotationKeyData != null)
			{
				RotationKeys = JsonHelper.FromJsonBytes<List<Quaternion>>(RotationKeyData);
				if (RotationKeys.Count == 0)
				{
					Debug.LogError("AnimationData: Has empty RotationKeys after deserialization");
				}
			}
			else
			{
				Debug.LogError("AnimationData: RotationKeyData was null, creating empty array during deserialization");
				RotationKeys = new List<Quaternion>();
			}
		}
	}
}
