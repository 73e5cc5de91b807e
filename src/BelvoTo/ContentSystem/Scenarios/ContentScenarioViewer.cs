/*
 * Holds one scenario board: its title, file pointer, saved placement and the ordered list of
 * ScenarioUIData steps. List positions are zero-based while each step's ScenarioIndex is 1-based,
 * so most index arithmetic converts between them by one. Stepping, reordering and deleting change
 * step states and numbers here, then report to the ContentScenarioManager, which relays them as
 * events and broadcasts. The board reaches that manager lazily through ContentSpaceManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.DrawingSystem;
using BelvoTo.InternalBackend;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;
using Object = UnityEngine.Object;

namespace BelvoTo.ContentSystem.Scenarios
{
    public class ContentScenarioViewer : MonoBehaviour
    {
        public string Title;
        /// <summary>
        /// The placement recorded when the board was loaded or cloned, kept apart from its current
        /// transform.
        /// </summary>
        public ScenarioSpaceSetup LoadedSetup;
        /// <summary>
        /// Null for a new board with no saved file, which leaves its id null in the manager.
        /// </summary>
        public BackendFileInfo FileInfo;
        
        public bool Importing;
        public List<ScenarioUIData>ScenariostepsUI = new List<ScenarioUIData>();

        private ContentScenarioManager _scenarioManager;

        // Get Set
        private ContentScenarioManager ScenarioManager
        {
            // Resolved on first use and cached.
            get
            {
                if (_scenarioManager != null)
                {
                    return _scenarioManager;
                }

                _scenarioManager = MonoSingleton<ContentSpaceManager>.Instance.GetScenarioManager();
                return _scenarioManager;
            }
        }

        /// <summary>
        /// Applies a saved placement to the board's local transform. GetScenarioSpaceSetup reads
        /// the same three values back, so the two round-trip.
        /// </summary>
        public void LoadScenarioSetup(string title, ScenarioSpaceSetup spaceSetup)
        {
            Title = title;
            LoadedSetup = spaceSetup;
            FileInfo = spaceSetup.ScenarioPointer;

            transform.localPosition = spaceSetup.RelativePosition;
            transform.localEulerAngles = spaceSetup.RelativeRotation;
            transform.localScale = spaceSetup.RelativeScale;
        }

        public void NewScenarioSetup(string title)
        {
            Title = title;
        }

        public ScenarioSpaceSetup GetScenarioSpaceSetup()
        {
            return new ScenarioSpaceSetup()
                   {
                       RelativePosition = transform.localPosition,
                       RelativeRotation = transform.localEulerAngles,
                       RelativeScale = transform.localScale,
                       ScenarioPointer = FileInfo
                   };
        }

        public ContentScenarioSetup GetScenarioSetup()
        {
            string description = "";
            // An empty description is used when the file or its metadata is absent.
            if (FileInfo != null && FileInfo.MetaData != null)
            {
                description = FileInfo.MetaData.Description;
            }
            return new ContentScenarioSetup()
            {
                Title = Title,
                ScenarioViewers = GetAllSteps(),
                Description = description
            };
        }

        public int GetScenarioStepsCount()
        {
            return ScenariostepsUI.Count;
        }

        public List<ContentViewerSetup> GetAllSteps()
        {
            List<ContentViewerSetup> setups = new List<ContentViewerSetup>();
            foreach (ScenarioUIData step in ScenariostepsUI)
            {
                setups.Add(step.GetSetup());
            }

            return setups;
        }

        /// <summary>
        /// Indices past the end give null; a negative index is not caught here.
        /// </summary>
        public ContentViewerSetup GetStep(int index)
        {
            if (index > ScenariostepsUI.Count - 1)
            {
                return null;
            }

            return ScenariostepsUI[index].GetSetup();
        }

        /// <summary>
        /// Does nothing with no steps. Otherwise it locks every step, applies any reorder, and
        /// shows step 0 without broadcasting it.
        /// </summary>
        public void PlayScenario(int[] overrideIndexes = null)
        {
            if (ScenariostepsUI.Count == 0)
                return;
            foreach (ScenarioUIData step in ScenariostepsUI)
            {
                step.SetState(ScenarioStepState.Locked);
            }

            if (overrideIndexes != null)
            {
                ReorderStepsBeforeStart(overrideIndexes);
            }

            StepTo(0, false);
        }

        /// <summary>
        /// overrideIndexes[i] is the new position of the step now at i: with steps A, B, C and [2,
        /// 0, 1], A moves to 2, B to 0 and C to 1, giving B, C, A. A length that differs from the
        /// step count is logged and the order kept.
        /// </summary>
        private void ReorderStepsBeforeStart(int[] overrideIndexes)
        {
            int stepCount = ScenariostepsUI.Count;
            if (overrideIndexes.Length == stepCount)
            {
                ScenarioUIData[] reorderedList = new ScenarioUIData[stepCount];
                for (int i = 0; i < stepCount; i++)
                {
                    reorderedList[overrideIndexes[i]] = ScenariostepsUI[i];
                }

                ScenariostepsUI = reorderedList.ToList();
                // Renumbers from the new positions and tells the manager.
                ReIndexPostSwap();
            }
            else
            {
                Debug.LogError("Received scenario index list length is different from step count! (" +
                               overrideIndexes.Length + " != " + stepCount + ")");
            }
        }

        public void SetScenarioReady()
        {
            if (ScenariostepsUI.Count == 0)
                return;
            CollapseAllSteps();
            StepTo(0, false);
        }

        public void SetScenarioComplete()
        {
            ScenariostepsUI.Last().SetState(ScenarioStepState.LastStep);
        }

        public void CollapseAllSteps()
        {
            foreach (ScenarioUIData step in ScenariostepsUI)
            {
                step.SetState(ScenarioStepState.CollapsedManipulation);
            }
        }

        /// <summary>
        /// With a 1-based step number n, n is the zero-based slot of the following step and n - 2
        /// is the slot of the preceding one: from number 3, next goes to slot 3 and previous to
        /// slot 1.
        /// </summary>
        public void CallNextStep(int index)
        {
            StepTo(index);
        }

        public void CallPreviousStep(int index)
        {
            StepTo(index - 2);
        }

        /// <summary>
        /// Collapses every step, then marks the last step as LastStep when it is the target, or
        /// otherwise sets the target Ready. The manager is told of the step every time, and it also
        /// broadcasts the step when sendEvent is true.
        /// </summary>
        public void StepTo(int step, bool sendEvent = true)
        {
            CollapseAllSteps();
            Debug.Log("StepTo " + step + " out of " + ScenariostepsUI.Count + " ui steps "); 
            if (step == ScenariostepsUI.Count - 1)
            {
                SetScenarioComplete();
            }
            else
            {
                MoveToStep(step);
            }

            if (sendEvent)
            {
                ScenarioManager.BroadcastStepChanged(step);
            }

            ScenarioManager.ScenarioSteppedAction(step);
        }

        private void MoveToStep(int newStepIndex)
        {
            if (newStepIndex < ScenariostepsUI.Count)
            {
                ScenariostepsUI[newStepIndex].SetState(ScenarioStepState.Ready);
            }
        }

        /// <summary>
        /// Step states listed by position, in the order SetUIState expects.
        /// </summary>
        internal List<ScenarioStepState> GetUIState()
        {
            var uiState = new List<ScenarioStepState>();
            for (int i = 0; i < ScenariostepsUI.Count; i++)
            {
                uiState.Add(ScenariostepsUI[i].GetState());
            }
            return uiState;
        }

        internal void SetUIState(List<ScenarioStepState> uiState)
        {
            for (int i = 0; i < ScenariostepsUI.Count; i++)
            {
                ScenariostepsUI[i].SetState(uiState[i]);
            }
        }

        /// <summary>
        /// Swaps the two zero-based slots just before this 1-based number: number 3 swaps slots 2
        /// and 1. The first step stays in place, but the steps are still renumbered.
        /// </summary>
        public void ShiftOrderLeft(ScenarioUIData presenter)
        {
            if (presenter.ScenarioIndex > 1)
            {
                SwapSteps(presenter.ScenarioIndex - 1, presenter.ScenarioIndex - 2);
            }

            ReIndexPostSwap();
        }

        /// <summary>
        /// Swaps with the following slot unless the step is last: number 2 of 4 swaps slots 1 and
        /// 2.
        /// </summary>
        public void ShiftOrderRight(ScenarioUIData presenter)
        {
            if (presenter.ScenarioIndex < ScenariostepsUI.Count)
            {
                SwapSteps(presenter.ScenarioIndex - 1, presenter.ScenarioIndex);
            }

            ReIndexPostSwap();
        }

        public void DeleteSteps()
        {
            foreach (ScenarioUIData step in ScenariostepsUI)
            {
                // A failure in one viewer is logged so the remaining viewers are still destroyed.
                try
                {
                    step.DestroyViewer();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        public void SwapSteps(int indexA, int indexB, bool sendEvent = true)
        {
            // Fewer than two steps or the same index leaves everything untouched, with no
            // broadcast.
            if (ScenariostepsUI.Count<2 || indexA == indexB)
            {
                return;
            }
            var presenterA = ScenariostepsUI[indexA];
            ScenariostepsUI[indexA] = ScenariostepsUI[indexB];
            ScenariostepsUI[indexB] = presenterA;
            ReIndexPostSwap();
            if (sendEvent)
            {
                ScenarioManager.BroadcastStepReorder(indexA, indexB);
            }
        }

        /// <summary>
        /// Renumbers every step from 1 by position: the list B, A gets B as 1 and A as 2.
        /// </summary>
        public void ReIndexPostSwap()
        {
            for (int i = 0; i < ScenariostepsUI.Count; i++)
            {
                ScenariostepsUI[i].SetNrOrder(i + 1, ScenariostepsUI.Count);
            }

            ScenarioManager.UpdateScenarioIndexes();
        }

        public void DeleteScenarioStep(ScenarioUIData presenter, ContentViewerSetup setup, bool sendEvent = true)
        {
            // Converts the 1-based number to the list slot.
            var deleteIndex = presenter.ScenarioIndex - 1;
            DeleteScenarioStep(deleteIndex, sendEvent);
        }

        public void DeleteScenarioStep(int deleteIndex, bool sendEvent = true)
        {
            Debug.Log("Deleting index " + deleteIndex + " out of " + ScenariostepsUI.Count);
            ScenariostepsUI.RemoveAt(deleteIndex);
            ReIndexPostSwap();

            // After a removal the board shows the step before the removed slot. When the first
            // slot was removed, it shows the last step instead, which marks it complete: deleting
            // slot 0 of four leaves three and steps to slot 2.
            if (ScenariostepsUI.Count > 0)
            {
                if (deleteIndex > 0)
                {
                    StepTo(deleteIndex - 1, true);
                }
                else if (ScenariostepsUI.Count > 0)
                {
                    StepTo(ScenariostepsUI.Count - 1, true);
                }
            }

            if (sendEvent)
            {
                ScenarioManager.BroadcastStepDelete(deleteIndex);
            }
        }

        /// <summary>
        /// Unlike ReIndexPostSwap, keeps each step's own number and only updates the total.
        /// </summary>
        public void IndexScenario()
        {
            foreach (ScenarioUIData stepUi in ScenariostepsUI)
            {
                stepUi.SetNrOrder(stepUi.ScenarioIndex, ScenariostepsUI.Count);
            }
        }

        /// <summary>
        /// Sets Locked on every step, the same state PlayScenario applies before it starts.
        /// </summary>
        public void HideAllSteps()
        {
            foreach (ScenarioUIData stepUi in ScenariostepsUI)
            {
                stepUi.SetState(ScenarioStepState.Locked);
            }
        }
    }
}
