/*
 * Holds inspector settings for state logging and provides DumpAllStates, which writes each
 * registered singleton holder and the current value of its fields to the Unity console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


namespace Synergy.StateManager
{
    public class StateLogger : MonoBehaviour
    {
        public bool Active;
        public bool LogAsError; // for which log filers are more catchy
        public List<StateValue> StateValues = new List<StateValue>();

        public static void DumpAllStates()
        {
            var types = SynergyStateManager.FindAllStateHolders();
            var typeNames = new List<string>();
            foreach (var type in types) typeNames.Add(type.Name);
            foreach (var (holderName, holderFields) in SynergyStateManager.SingletonFieldDictionary)
            {
                // Holders are matched to discovered types by short name. A singleton registered
                // under a type missing from FindAllStateHolders, such as an abstract ancestor or
                // StateHolderBase itself, gives -1 and is skipped.
                int index = Array.IndexOf(typeNames.ToArray(), holderName);
                if (index != -1)
                {
                    var type = types[index];
                    Debug.Log($"[State] <color=#bbbb00> {holderName}</color>");
                    var holder = SynergyStateManager.GetSingleton(type);
                    foreach (var (fieldName, field) in holderFields)
                    {
                        // The printed value comes from the holder returned by GetSingleton, looked
                        // up by field name, not from the stored map entry.
                        if (holder.GetFieldDict().ContainsKey(fieldName))
                        {
                            var stateField = holder.GetFieldDict()[fieldName];
                            Debug.Log($"[State] <color=#00bb00>{holderName}.{fieldName}</color> = { stateField}");
                        }
                    }
                }
            }
        }
    }
}
