/*
 * On Start, initializes every AutoStateReactor on this object and its descendants without extra
 * state holders, and logs an error if any of them reports a problem.
 */
using UnityEngine;

namespace Synergy.StateManager
{
  public class SetupConditionsInChildren : MonoBehaviour
  {
    void Start()
    {
      if (AutoStateReactor.InitAutoReactors(transform))
      {
        Debug.LogError("Problems when initializing conditions under " + name, this);
      }
    }
  }
}
