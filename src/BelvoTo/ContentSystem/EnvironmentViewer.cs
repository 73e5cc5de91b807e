/*
 * Declares three empty MonoBehaviour components that add no fields or behaviour of their own.
 */
using UnityEngine;

namespace BelvoTo.ContentSystem
{
    class EnvironmentViewersParent : MonoBehaviour { }
    class PermanentViewersParent : MonoBehaviour { }
    class ScenarioSpaceParent : MonoBehaviour { }
}
