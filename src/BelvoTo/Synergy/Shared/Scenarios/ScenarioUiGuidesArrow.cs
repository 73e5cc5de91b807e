/*
 * Shows or hides one guide arrow by setting its local scale to one or zero, which keeps the
 * GameObject active throughout.
 */
using UnityEngine;

namespace BelvoTo.Synergy.Shared.Scenarios
{
    public class ScenarioUiGuidesArrow : MonoBehaviour
    {
        private static readonly Vector3 HIDDEN_SCALE = new Vector3(0.0f, 0.0f, 0.0f);
        private static readonly Vector3 VISIBLE_SCALE = new Vector3(1.0f, 1.0f, 1.0f);

        public void SetVisible(bool visible)
        {
            // Showing always restores exactly (1,1,1), overwriting any other scale set on the
            // arrow.
            transform.localScale = visible ? VISIBLE_SCALE : HIDDEN_SCALE;
        }
    }
}
