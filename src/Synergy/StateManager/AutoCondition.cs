/*
 * Unity component that drives reactions from a serialized StateCondition. Init resolves and
 * subscribes the condition, then registers OnConditionChanged, which subclasses override to act on
 * the result. OnDestroy disposes the condition so its subscriptions stop calling back.
 */
using UnityEngine;

namespace Synergy.StateManager
{
  public class AutoCondition : AutoStateReactor
  {
    [SerializeField]
    private StateCondition _conditions = new StateCondition();

    public StateCondition Condition
    {
      get
      {
        return _conditions;
      }
    }

    bool _wasDestroyed = false;

    public override bool Init(params StateHolderBase[] stateHolders)
    {
      bool hasProblem = base.Init(stateHolders);
      _conditions.Init(stateHolders);
      if (!_conditions.IsValid)
      {
        Debug.LogError("Invalid condition in " + gameObject.name, this);
        hasProblem = true;
      }
      // Registering runs the handler at once with the current state, so subclasses apply it
      // immediately.
      _conditions.OnValueChanged += OnConditionChanged;
      return hasProblem;
    }

    protected virtual void OnConditionChanged(bool isValid, bool isTrue)
    {
      if (_wasDestroyed) { return; }
      // Unity's overloaded comparison is true here when the component is destroyed but OnDestroy
      // has not set the flag; disposing stops further callbacks.
      if (this == null)
      {
        if (_conditions != null)
          _conditions.Dispose();
        _conditions = null;
      }
    }

    protected override void OnDestroy()
    {
      _wasDestroyed = true;
      _conditions.Dispose();
      _conditions = null;
      base.OnDestroy();
    }
  }
}
