using UnityEngine;
using BelvoTo.InternalBackend;

namespace BelvoTo.ContentSystem
{   
    /// <summary>
    ///     Scenarios are just containments, not having a content item, rather than that a list of viewers exist and can be "changed" according to an active scenario.
    ///     a viewer still exists with an id and the json, even if theres no scenario instance created in the Scenario Manager.
    /// </summary>
    public class ScenarioSpaceSetup
    {
        /// <summary>
        /// The file referencing a question list
        /// </summary>
        public BackendFileInfo ScenarioPointer;
        //TransformToScenario
        /// <summary>
        /// Relative Position to the Scenario Transform. The Scenario is parented to the DynamicObjectSet so the final transform will be the multiplication of both local positions achieving a effecive "global" position
        /// </summary>
        public Vector3 RelativePosition;
        /// <summary>
        /// Local to the scenario transform, just like RelativePosition.
        /// </summary>
        public Vector3 RelativeRotation;
        public Vector3 RelativeScale;

        public override string ToString()
        {
            // Prints NULL when no pointer is set, so calling this never throws.
            return $"ScenarioSpaceSetup {ScenarioPointer?.id ?? "NULL"} Pos {RelativePosition}, {RelativeRotation}, {RelativeScale}";
        }
    }
}
