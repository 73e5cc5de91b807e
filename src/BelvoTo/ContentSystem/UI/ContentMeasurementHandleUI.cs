/*
 * Turns the first-spawn instruction prompts for measurement handles on and off, with one prompt
 * for horizontal and one for vertical placement; Setup needs to do nothing here.
 */
using UnityEngine;
using BelvoTo.ContentSystem.Viewers;

namespace BelvoTo.ContentSystem.UI
{
    /// <summary>
    /// Content UI implementation of <see cref="IContentUI"/> for Measurement Handles
    /// </summary>
    public class ContentMeasurementHandleUI : MonoBehaviour, IContentUI
    {
        [SerializeField]
        private GameObject _firstSpawnInstructionsHorizontal;

        [SerializeField]
        private GameObject _firstSpawnInstructionsVertical;

        public void Setup(IContentViewer rootViewer, GameObject viewerRootObject, IViewer contentViewer)
        {
        }

        public void ShowInstructionsOnFirstSpawn(bool firstSpawn, bool horizontal)
        {
            // Only the prompt for the given orientation changes and the other keeps its state, so
            // clearing both takes HideInstructions.
            if (horizontal)
            {
                _firstSpawnInstructionsHorizontal.SetActive(firstSpawn);
            }
            else
            {
                _firstSpawnInstructionsVertical.SetActive(firstSpawn);
            }
        }

        public void HideInstructions()
        {
            _firstSpawnInstructionsHorizontal.SetActive(false);
            _firstSpawnInstructionsVertical.SetActive(false);
        }
    }
}
