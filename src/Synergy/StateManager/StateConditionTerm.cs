/*
 * One comparison within a StateCondition. StateHolderType and FieldName select a field whose
 * string form TestMatch compares with MatchValue; a StateHolderType of "OR" marks a group
 * separator instead.
 */
using System;

namespace Synergy.StateManager
{
  [Serializable]
  public class StateConditionTerm
  {
    public const string OrOperatorConstant = "OR";

    public string StateHolderType = "";
    public string FieldName = "";
    public OperatorType MatchType;
    public string MatchValue = "";

    public bool TestMatch(string val)
    {
      // Null is treated like StateField's empty text. Any MatchType other than Equal or NotEqual
      // gives false.
      if (val == null) val = "";
      switch (MatchType)
      {
        case OperatorType.Equal:
          return val == MatchValue;
        case OperatorType.NotEqual:
          return val != MatchValue;
      }
      return false;
    }
  }
}
