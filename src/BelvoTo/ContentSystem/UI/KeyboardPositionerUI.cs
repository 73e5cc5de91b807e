/*
 * Implements the content UI setup hook with an empty body, so the component does nothing when set
 * up.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.ContentSystem.Viewers;
using Microsoft.MixedReality.Toolkit.Experimental.UI;

namespace BelvoTo.ContentSystem.UI
{
	public class KeyboardPositionerUI : MonoBehaviour, IContentUI
	{
		
		public void Setup(IContentViewer rootViewer, GameObject viewerRootObject, IViewer contentViewer)
		{
		}

		
	}
}
