/*
 * Empty MonoBehaviour with no fields or methods.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Synergy.StateManager
{
  public class StateValue : MonoBehaviour
  {
  }
}
