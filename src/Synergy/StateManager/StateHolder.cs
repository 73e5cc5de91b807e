/*
 * Self-referencing generic base for concrete state holders; it adds no members to StateHolderBase.
 */
using UnityEngine;

namespace Synergy.StateManager
{
  public class StateHolder<StateHolderType> : StateHolderBase where StateHolderType : StateHolder<StateHolderType>
  {
    
  }
}
