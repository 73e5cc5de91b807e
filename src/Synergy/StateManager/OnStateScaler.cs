/*
 * Sets the transform's local scale to the serialized value whenever the condition is valid and
 * true. Nothing restores the previous scale when the condition turns false.
 */
using UnityEngine;

namespace Synergy.StateManager
{
  public class OnStateScaler : AutoCondition
  {
    [SerializeField]
    private Vector3 _localScale;

    protected override void OnConditionChanged(bool isValid, bool isTrue)
    {
      base.OnConditionChanged(isValid, isTrue);
      if (!this)
      {
        return;
      }
      if (isValid && isTrue)
      {
        this.transform.localScale = _localScale;
      }
    }
  }
}
