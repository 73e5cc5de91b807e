/*
 * Adds scenario checks on top of the base permission condition for a wrist button. Each serialized
 * flag, when set, narrows the result: it can require an active scenario, require no active
 * scenario, or require at least one saved scenario file in the active content space. Each
 * evaluation also registers for scenario deletion, so the condition is re-evaluated when a
 * scenario is removed.
 */
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.PermissionSystem;
using BelvoTo.ContentSystem.Scenarios;
using BelvoTo.Utilities;


namespace BelvoTo.Synergy.Shared
{
    public class ScenarioCondition : ExtraPermissionCondition
    {
        /// <summary>
        /// True = must be in scenario mode, false = irrelevant
        /// </summary>
        [SerializeField] private bool _requiresInScenarioMode;
        /// <summary>
        /// True = must be out of scenario mode, false = irrelevant
        /// </summary>
        [SerializeField] private bool _requiresOutOfScenarioMode;
        /// <summary>
        /// True = must have saved scenarios
        /// </summary>
        [SerializeField] private bool _requiresSavedScenarios;

        public override bool CustomCondition(bool permissionState)
        {
            ContentScenarioManager scenarioManager = MonoSingleton<ContentSpaceManager>.SafeInstance.GetScenarioManager();

            // When a scenario is deleted, let this wrist button refresh its active state.
            if (scenarioManager != null)
            {
                // Removing the handler before adding it keeps only one handler registered, even
                // though this runs on every evaluation.
                scenarioManager.ScenarioDeleted -= RequestConditionRefresh;
                scenarioManager.ScenarioDeleted += RequestConditionRefresh;
            }

            bool meetsBaseConditions = base.CustomCondition(permissionState);

            // Without a scenario manager, none of the scenario flags apply and only the base
            // result is returned.
            if (scenarioManager == null)
            {
                return meetsBaseConditions;
            }

            bool inScenarioMode = scenarioManager != null && scenarioManager.GetCurrentScenario() != null;

            if (_requiresInScenarioMode)
            {
                // For example, if the base result is true, this flag is set and there is no
                // current scenario, the result becomes false.
                meetsBaseConditions &= inScenarioMode;
            }

            if (_requiresOutOfScenarioMode)
            {
                meetsBaseConditions = meetsBaseConditions && !inScenarioMode;
            }

            if (_requiresSavedScenarios)
            {
                meetsBaseConditions = meetsBaseConditions && HasScenarios();
            }

            return meetsBaseConditions;
        }

        private bool HasScenarios()
        {
            var space = MonoSingleton<ContentSpaceManager>.SafeInstance.ActiveContentSpace;
            // If there is no active content space, it counts as having no saved scenarios.
            if (space == null)
            {
                return false;
            }

            return space.GetScenarioFiles().Count > 0;
        }
    }
}
