/*
 * Keeps a set of animations plus the active index, and counts edits in Revision. Revision goes up
 * on every add, remove, replace and active-index change. It also goes up whenever a contained
 * animation raises AnimationChangedEvent, which the file listens to. Json deserialization sets the
 * fields without subscribing, so SubscribeEvents must be called afterwards for edits to count.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

namespace VRMeetingRoom.AnimationSystem.Serialization
{
	[Serializable]
	public class AnimationFile
	{
		[JsonProperty] private AnimationData[] _animations;
		[JsonProperty] public long Revision { get; private set; }
		[JsonProperty] public int ActiveAnimationIndex { get; private set; }
		public AnimationData[] Animations => _animations;

		~AnimationFile()
		{
			if (_animations != null)
			{
				UnsubscribeEvents();
			}
		}

		public static AnimationFile CreateNew(AnimationData[] animations)
		{
			var file = new AnimationFile()
			{
				Revision = 1,
				_animations = animations,
			};
			if (animations != null)
			{
				file.SubscribeEvents();
			}
			return file;
		}
		
		public void AddAnimation(AnimationData animation)
		{
			Array.Resize(ref _animations, _animations.Length + 1);
			_animations[_animations.Length - 1] = animation;
			animation.AnimationChangedEvent += OnAnimationChangedEvent;
			Revision++;
		}
		
		public void RemoveAnimation(AnimationData animation)
		{
			var index = Array.FindIndex(_animations, a => a.AnimationId == animation.AnimationId);
			if (index < 0)
			{
				Debug.LogError("AnimationFile: Cannot remove animation, couldn't find index");
				return;
			}
			RemoveAnimation(index);
		}
		
		/// <summary>
		/// Detaches all handlers, copies every entry except the removed one, then reattaches to the
		/// remaining entries, so the removed animation no longer changes Revision. With length 4
		/// and index 1, it copies entry 0, then copies 2 entries from index 2 to index 1.
		/// </summary>
		public void RemoveAnimation(int animationIndex)
		{
			UnsubscribeEvents();
			var newAnimations = new AnimationData[_animations.Length - 1];
			if (animationIndex > 0)
			{
				Array.Copy(_animations, 0, newAnimations, 0, animationIndex);
			}
			if (animationIndex < _animations.Length - 1)
			{
				Array.Copy(_animations, animationIndex + 1, newAnimations, animationIndex, _animations.Length - animationIndex - 1);
			}
			_animations = newAnimations;
			SubscribeEvents();
			Revision++;
		}
		
		public void UpdateAnimation(AnimationData animation)
		{
			var index = Array.FindIndex(_animations, a => a.AnimationId == animation.AnimationId);
			if (index < 0)
			{
				Debug.LogError("AnimationFile: Cannot update animation, couldn't find index");
				return;
			}

			// Moves the handler from the old instance to its replacement, so later edits to the
			// old one no longer count.
			_animations[index].AnimationChangedEvent -= OnAnimationChangedEvent;
			_animations[index] = animation;
			_animations[index].AnimationChangedEvent += OnAnimationChangedEvent;
			Revision++;
		}

		public void SetActiveIndex(int activeIndex)
		{
			if (activeIndex != ActiveAnimationIndex)
			{
				ActiveAnimationIndex = activeIndex;
				Revision++;
			}
		}

		/// <summary>
		/// Calling this twice subscribes twice, so each animation change would then add 2 to
		/// Revision.
		/// </summary>
		public void SubscribeEvents()
		{
			foreach (var animation in _animations)
			{
				animation.AnimationChangedEvent += OnAnimationChangedEvent;
			}
		}

		public void UnsubscribeEvents()
		{
			foreach (var animation in _animations)
			{
				animation.AnimationChangedEvent -= OnAnimationChangedEvent;
			}
		}
		
		private void OnAnimationChangedEvent()
		{
			Revision++;
		}
	}
}
