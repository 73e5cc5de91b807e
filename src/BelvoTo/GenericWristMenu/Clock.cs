/*
 * Shows the local time as hours and minutes in a text element. While enabled, a coroutine
 * refreshes the text and then sleeps until just after the next minute begins, so the text is not
 * rewritten every frame.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;

namespace BelvoTo.GenericWristMenu
{
	public class Clock : MonoBehaviour
	{
		private const string TIME_FORMAT = "HH:mm";

		[SerializeField]
		private TMP_Text _text;

		private Coroutine _clockRoutine;

		private void Start()
		{
			_text.text = DateTime.Now.ToLocalTime().ToString(TIME_FORMAT);
		}

		private void OnEnable()
		{
			_clockRoutine = StartCoroutine(UpdateClockText());
		}

		private void OnDisable()
		{
			StopCoroutine(_clockRoutine);
		}

		private IEnumerator UpdateClockText()
		{
			while(true)
			{
				DateTime currentTime = DateTime.Now.ToLocalTime();
				_text.text = currentTime.ToString(TIME_FORMAT);
				// The wait is measured from whole seconds, so the refresh lands between 0.1 and
				// about 1.1 seconds after the minute: at 12:34:45.9 it waits 15.1 s and wakes at
				// 12:35:01.0.
				float secondsToWait = 60.1f - currentTime.Second;
				yield return new WaitForSecondsRealtime(secondsToWait);
			}
		}
	}
}
