/*
 * Gives each state holder a lazily built name-to-field map of its public state fields, plus a
 * publish cycle. Publish marks those fields valid and by default registers the holder with
 * SynergyStateManager. UnPublish deregisters it, then invalidates and disposes each field.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Synergy.StateManager
{
    public class StateHolderBase
    {
        private Dictionary<string, StateFieldBase> _fieldDict;

        public Dictionary<string, StateFieldBase> GetFieldDict()
        {
            if (_fieldDict == null)
            {
                _fieldDict = new Dictionary<string, StateFieldBase>();
                // Only public instance fields whose declared type strictly derives from
                // StateFieldBase are kept. Their values are read once, on the first call, and
                // cached.
                foreach (var field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (field.FieldType.IsSubclassOf(typeof(StateFieldBase)))
                    {
                        _fieldDict.Add(field.Name, ((StateFieldBase)field.GetValue(this)));
                    }
                }
            }

            return _fieldDict;
        }

        public void Publish(bool singleton = true)
        {
            foreach (var field in GetFieldDict().Values)
            {
                field.Valid = true;
            }
            // Fields are made valid before registration because registering runs this type's
            // waiters, which may subscribe to them.
            if (singleton)
            {
                SynergyStateManager.AddToSingletons(this);
            }
        }

        public void UnPublish()
        {
            SynergyStateManager.RemoveFromSingletons(this);
            foreach (var item in GetFieldDict().Values)
            {
                item.Valid = false;
                item.Dispose();
            }
        }
    }
}
