/*
 * Base for components that are set up from state holders. InitAutoReactors walks a transform and
 * all its descendants depth first, calls Init on every reactor it finds, and combines their
 * results, where true means a problem.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Synergy.StateManager
{
  public class AutoStateReactor : MonoBehaviour
  {
    /// <summary>
    /// The same list is reused for each GetComponents call. Each object's reactors are fully
    /// iterated before the recursion refills it.
    /// </summary>
    static List<AutoStateReactor> _autoReactorCache = new List<AutoStateReactor>();

    public virtual bool Init(params StateHolderBase[] stateHolders)
    {
      return false;
    }

    protected virtual void OnDestroy()
    {
    }

    public static bool InitAutoReactors(Transform parent, params StateHolderBase[] stateHolders)
    {
      bool hasProblems = false;
      parent.GetComponents(_autoReactorCache);
      foreach (var reactor in _autoReactorCache)
      {
        // Init is called before the OR so it still runs for every reactor after an earlier
        // problem.
        hasProblems = reactor.Init(stateHolders) || hasProblems;
      }
      foreach (Transform child in parent)
      {
        hasProblems = InitAutoReactors(child, stateHolders) || hasProblems;
      }
      return hasProblems;
    }
  }
}
