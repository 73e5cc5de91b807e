/*
 * The static constructor creates one shared instance per holder type. The constructor publishes
 * with preInitialized true, so only the singleton interest for the type is cleared.
 */
using UnityEngine;

namespace Synergy.StateManager
{
  public class FuncStateHolder<StateHolderType> : StateHolder<StateHolderType> where StateHolderType : StateHolder<StateHolderType>, new()
  {
    public static StateHolderType Instance;

    protected FuncStateHolder() : base()
    {
      Publish(true);
    }

    static FuncStateHolder()
    {
      Instance = new StateHolderType();
      var testInstance = Instance;
    }
  }
}
