/*
 * Declares an empty RootLayouter MonoBehaviour with no fields or methods.
 */
using UnityEngine;
using BelvoTo.Utilities;

namespace BelvoTo.Synergy.Shared.AutoUI
{
    public class RootLayouter : MonoBehaviour
    {
    }
}
