/*
 * Reactor component with no behavior of its own; its inherited Init reports no problem.
 */
using UnityEngine;

namespace Synergy.StateManager
{
  public class StateLogger : AutoStateReactor
  {

  }
}
