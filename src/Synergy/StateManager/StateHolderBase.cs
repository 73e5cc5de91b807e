/*
 * The static constructor builds a map from each holder type to its named state fields, creating
 * each queued static field's StateField instance by reflection. GetFieldDict looks up the map for
 * the caller's type, and Publish passes it to the state manager.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Synergy.StateManager
{
  public class StateHolderBase
  {
    /// <summary>
    /// Pairs of holder type and public static field name that the static constructor turns into
    /// field instances.
    /// </summary>
    protected static List<(Type, string)> _fieldQueue = new List<(Type, string)>();
    static Dictionary<Type, Dictionary<string, StateFieldBase>> _typeToFieldInfoDict;

    public Dictionary<string, StateFieldBase> GetFieldDict()
    {
      // Throws KeyNotFoundException for a type with no queued fields.
      return _typeToFieldInfoDict[GetType()];
    }

    static StateHolderBase()
    {
      _typeToFieldInfoDict = new Dictionary<Type, Dictionary<string, StateFieldBase>>();
      foreach(var fieldInfo in _fieldQueue)
      {
        Type type = fieldInfo.Item1;
        // A null type ends processing and skips any later entries.
        if (type == null) break;
        Dictionary<string, StateFieldBase> fieldDict;
        if (!_typeToFieldInfoDict.TryGetValue(type, out fieldDict))
        {
          fieldDict = new Dictionary<string, StateFieldBase>();
          _typeToFieldInfoDict[type] = fieldDict;          
        }
        Type genericClass = typeof(StateField<>);
        string fieldName = fieldInfo.Item2;
        FieldInfo fieldInfo2 = type.GetField(fieldName);
        Type fieldInfoType = fieldInfo2.FieldType;
        // The field's declared type must be generic, and its first type argument picks the
        // StateField<T> that is built; for example, a field declared StateField<bool> gets a new
        // StateField<bool>.
        Type constructedClass = genericClass.MakeGenericType(fieldInfoType.GenericTypeArguments[0]);
        object fieldValueObj = Activator.CreateInstance(constructedClass);
        fieldInfo2.SetValue(null, fieldValueObj);
        fieldDict[fieldName] = (StateFieldBase) fieldValueObj;
      }
    }

    protected void Publish(bool preInitialized = false)
    {
      // Pre-initialized holders skip publishing their field map; both paths clear the singleton
      // interest for the type.
      if (!preInitialized)
      {
        SynergyStateManager.PublishStateHolder(GetType().Name, GetFieldDict());
      }
      SynergyStateManager.ClearSingletonInterest(GetType());
    }
  }
}
