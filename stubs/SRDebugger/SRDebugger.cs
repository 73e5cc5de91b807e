// Stand-in for SRDebugger (SRDebugger, SRF.Service): no debug panel; the services are plain objects, and
// an options container added to the registry is shown nowhere.
using System;
using System.Collections.Generic;

namespace SRDebugger
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public partial class SortAttribute : Attribute
    {
        public SortAttribute(int priority) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public partial class IncrementAttribute : Attribute
    {
        public IncrementAttribute(double increment) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public partial class NumberRangeAttribute : Attribute
    {
        public NumberRangeAttribute(double min, double max) { }
    }
}

namespace SRDebugger.Internal
{
    public delegate void SROptionsPropertyChanged(object sender, string propertyName);

    public partial class InternalOptionsRegistry
    {
        public void AddOptionContainer(object obj) { }
    }
}

namespace SRF.Service
{
    /// <summary>One instance of each service type, made on first request.</summary>
    public static partial class SRServiceManager
    {
        static readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public static T GetService<T>() where T : class
        {
            lock (_services)
            {
                if (!_services.TryGetValue(typeof(T), out var s)) _services[typeof(T)] = s = Activator.CreateInstance(typeof(T));
                return (T)s;
            }
        }
    }
}
