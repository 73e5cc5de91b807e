/*
 * Defines a ScriptableObject asset that BaseSynchronizedDrawer can use to adjust a colour before
 * display. GetColor currently returns the colour unchanged.
 */
using System;
using UnityEngine;

namespace BelvoTo.DrawingSynchronization
{
    [CreateAssetMenu(fileName = "DisplayColorModifier", menuName = "ScriptableObjects/DisplayColorModifier", order = 1)]
    public class DisplayColorModifier : ScriptableObject
    {
        [Serializable]
        private class AnimationCurves
        {
            public AnimationCurve r;
            public AnimationCurve g;
            public AnimationCurve b;

            /// <summary>
            /// Each of r, g and b is passed through its own curve, with the channel value as input,
            /// while alpha is kept as it is.
            /// </summary>
            public Color GetColor(Color color)
            { 
                return new Color(r.Evaluate(color.r), g.Evaluate(color.g), b.Evaluate(color.b), color.a);
            }
        }

        public Color GetColor(Color color)
        {
            return color;
        }
    }
}
