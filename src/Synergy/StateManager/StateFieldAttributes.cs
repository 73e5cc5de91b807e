using System;

namespace Synergy.StateManager
{
    /// <summary>
    /// Marks a holder field as one that is set and broadcast to subscribers.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class SetAndBroadcastAttribute : Attribute
    {
    }

    /// <summary>
    /// Says in words what a holder field holds.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class DescriptionAttribute : Attribute
    {
        public readonly string Text;

        public DescriptionAttribute(string text)
        {
            Text = text;
        }
    }

    /// <summary>
    /// Marks a holder field whose value may be created from JSON, its initializer being the
    /// default.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class CreateFromJsonAttribute : Attribute
    {
    }
}
