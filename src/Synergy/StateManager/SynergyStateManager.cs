/*
 * Concrete state manager type that closes FuncStateManager over itself; all its members are
 * inherited.
 */
using UnityEngine;

namespace Synergy.StateManager
{
  public class SynergyStateManager : FuncStateManager<SynergyStateManager>
  {
  }
}
