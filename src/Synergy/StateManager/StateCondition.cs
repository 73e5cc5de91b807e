/*
 * Boolean condition built from serialized terms. Init resolves each term to a state field, marks
 * the condition invalid on any miss, and otherwise subscribes ReEvaluate to the fields it uses.
 * ReEvaluate combines the terms as AND groups separated by OR entries, and raises the event on the
 * first evaluation and on every change. Dispose drops the subscriptions and the term data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Synergy.StateManager
{
  [Serializable]
  public class StateCondition : IDisposable
  {
    public delegate void StateConditionCallback(bool isValid, bool isTrue);
    /// <summary>
    /// Adding a handler also calls it once with the current IsValid and IsTrue, so a late
    /// subscriber starts in sync.
    /// </summary>
    public event StateConditionCallback OnValueChanged {
      add {
        _onValueChanged += value;
        if (value != null)
        {
          value(IsValid, IsTrue);
        }
      }
      remove {
        _onValueChanged -= value;
      }
    }

    /// <summary>
    /// Init and ReEvaluate raise this directly, which bypasses the add accessor's immediate call.
    /// </summary>
    public event StateConditionCallback _onValueChanged;

    public List<StateConditionTerm> ConditionTerms = new List<StateConditionTerm>();

    /// <summary>
    /// Index-aligned with ConditionTerms; OR entries and unresolved terms stay null.
    /// </summary>
    StateFieldBase[] _termFields;

    [HideInInspector]
    public bool IsValid = false;
    /// <summary>
    /// False until the first ReEvaluate, which then always reports, even when the result equals the
    /// default false.
    /// </summary>
    bool _isReported;
    [HideInInspector]
    public bool IsTrue = false;

    /// <summary>
    /// Starts from the manager's singleton map. When holders are given, it copies that map and
    /// overrides the entry named by each holder's type, so the shared map is left unchanged and a
    /// passed holder wins over a singleton with the same name.
    /// </summary>
    public void Init(params StateHolderBase[] stateHolders)
    {
      var fullRefDict = SynergyStateManager.SingletonFieldDictionary;
      if (stateHolders != null && stateHolders.Length > 0)
      {
        fullRefDict = new Dictionary<string, Dictionary<string, StateFieldBase>>(fullRefDict);
        foreach (var stateHolder in stateHolders)
        {
          fullRefDict[stateHolder.GetType().Name] = stateHolder.GetFieldDict();
        }
      }
      Init(fullRefDict);
    }

    void Init(Dictionary<string, Dictionary<string, StateFieldBase>> holderToFieldDict)
    {
      // Removes duplicate fields used by several terms so each one is subscribed once.
      HashSet<StateFieldBase> fieldSet = new HashSet<StateFieldBase>();
      _termFields = new StateFieldBase[ConditionTerms.Count];
      // Resolution continues after a failure so every bad term is logged.
      IsValid = true;
      for (int i = 0; i < ConditionTerms.Count; i++)
      {
        StateConditionTerm term = ConditionTerms[i];
        StateFieldBase field = null;
        if (term.StateHolderType != StateConditionTerm.OrOperatorConstant)
        {
          Dictionary<string, StateFieldBase> fieldDict;
          if (!holderToFieldDict.TryGetValue(term.StateHolderType, out fieldDict))
          {
            Debug.LogError("Reference made to StateHolder type " + term.StateHolderType + " in condition that hasn't been initialized with one");
            IsValid = false;
          }
          else if (!fieldDict.TryGetValue(term.FieldName, out field))
          {
            Debug.LogError("Reference made to Field " + term.FieldName + " in StateHolderType " + term.StateHolderType + " which doesn't have one");
            field = null;
            IsValid = false;
          }
          else
          {
            fieldSet.Add(field);
          }
        }
        _termFields[i] = field;
      }
      if (IsValid)
      {
        List<StateFieldBase> fieldArrayList = new List<StateFieldBase>();
        foreach (var field in fieldSet)
        {
          fieldArrayList.Add(field);
        }
        SynergyStateManager.Subscribe(this, ReEvaluate, fieldArrayList.ToArray());
      }
      else
      {
        // With no subscription nothing will call ReEvaluate, so listeners receive the invalid
        // state here.
        if (_onValueChanged != null) _onValueChanged(IsValid, IsTrue);
      }
    }

    public void ReEvaluate()
    {
      bool isTrue = false;
      // True while skipping the rest of a group in which a term has already failed.
      bool lastOpOr = false;
      // With no terms the loop below leaves the result false unless EmptyIsTrue is set.
      if ((ConditionTerms == null || ConditionTerms.Count == 0) && EmptyIsTrue)
      {
        isTrue = true;
      }
      else
      {
        var terms = ConditionTerms ?? new List<StateConditionTerm>();
        for (int i = 0; i < terms.Count; i++)
        {
          StateConditionTerm term = terms[i];
          bool isOr = term.StateHolderType == StateConditionTerm.OrOperatorConstant;
          // Example with terms A, B, OR, C where A matches, B fails and C matches: A sets true, B
          // sets false and starts skipping, OR ends the skip, C sets true, so the result is true.
          // If A and B both match, the OR breaks with true.
          if (lastOpOr)
          {
            if (isOr)
            {
              lastOpOr = false;
            }
            continue;
          }
          else
          {
            if (isOr)
            {
              // Reaching an OR without skipping means every term of the group matched, unless the
              // group was empty.
              if (isTrue) break;
              continue;
            }
          }
          StateFieldBase field = _termFields[i];
          // The comparison uses the field's string form, not its typed value.
          if (term.TestMatch(field.ToString()))
          {
            isTrue = true;
          }
          else
          {
            isTrue = false;
            lastOpOr = true;
          }
        }
      }
      // Listeners hear only the first result and later changes.
      if (!_isReported || isTrue != IsTrue)
      {
        _isReported = true;
        IsTrue = isTrue;
        if (_onValueChanged != null) _onValueChanged(IsValid, IsTrue);
      }
    }

    #region IDisposable Support
    private bool disposedValue = false; // To detect redundant calls
    [NonSerialized]
    public bool EmptyIsTrue =false;

    /// <summary>
    /// The disposedValue guard makes later calls, including the finalizer's, do nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!disposedValue)
      {
        SynergyStateManager.ClearAllSubscriptions(this);
        if (IsValid)
        {
          IsValid = false;
        }
        ConditionTerms = null;
        _termFields = null; // Null out array to prevent callback events from referencing any fields

        disposedValue = true;
      }
    }

    ~StateCondition()
    {
      // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
      Dispose(false);
    }

    // This code added to correctly implement the disposable pattern.
    public void Dispose()
    {
      // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    #endregion
  }
}
