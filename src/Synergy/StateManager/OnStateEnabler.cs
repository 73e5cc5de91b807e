/*
 * Activates its GameObject while the condition is valid and true, and deactivates it otherwise.
 */
namespace Synergy.StateManager
{
  public class OnStateEnabler : AutoCondition
  {
    protected override void OnConditionChanged(bool isValid, bool isTrue)
    {
      base.OnConditionChanged(isValid, isTrue);
      if (!this)
      {
        return;
      }
      this.gameObject.SetActive(isValid && isTrue);
    }
  }
}
