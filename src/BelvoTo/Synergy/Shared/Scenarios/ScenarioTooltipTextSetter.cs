/*
 * Keeps a tooltip's text in step with a scenario's progress. Awake finds a ScenarioUI and a
 * SynergyTooltipTrigger and subscribes to the step-index event. Each time the event fires, the
 * tooltip is rewritten, and OnDestroy removes the handler again.
 */
using UnityEngine;
using BelvoTo.ContentSystem.Scenarios;

namespace BelvoTo.Synergy.Shared.Scenarios
{
    public class ScenarioTooltipTextSetter : MonoBehaviour
    {
        private ContentSystem.Scenarios.ScenarioUI _scenarioUi;
        
        private SynergyTooltipTrigger _tooltip;

        private void Awake()
        {
            GetReferences();
            SubscribeToEvents();
        }

        private void GetReferences()
        {
            // GetComponentInParent checks this object first, then its ancestors, and returns null
            // if none match; the lookup happens only once, in Awake, so components added later are
            // never found.
            _scenarioUi = GetComponentInParent<ScenarioUI>();
            _tooltip = GetComponentInParent<SynergyTooltipTrigger>();
        }
        
        private void SubscribeToEvents()
        {
            // With no ScenarioUI above this object, nothing is subscribed and the tooltip is never
            // updated.
            if (_scenarioUi != null)
            {
                _scenarioUi.ScenarioIndexUpdatedEvent += OnScenarioIndexUpdated;
            }
        }
        
        private void OnScenarioIndexUpdated(int currentStep, int totalSteps)
        {
            SetTooltipText(currentStep, totalSteps);
        }

        private void SetTooltipText(int currentStep, int totalSteps)
        {
            if (_tooltip == null)
            {
                Debug.LogError("Can't set tooltip text - field not set to an instance.");
                return;
            }

            // The numbers are used exactly as the event passes them, for example currentStep 2 and
            // totalSteps 5 give "Step 2 of 5"; no offset is applied.
            var tooltipText = $"Step {currentStep} of {totalSteps}";
            _tooltip.SetTooltip(tooltipText);
        }
        
        private void OnDestroy()
        {
            UnsubscribeFromEvents();
        }
        
        private void UnsubscribeFromEvents()
        {
            if (_scenarioUi != null)
            {
                _scenarioUi.ScenarioIndexUpdatedEvent -= OnScenarioIndexUpdated;
            }
        }
    }
}
