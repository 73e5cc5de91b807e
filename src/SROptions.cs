using System;
using System.ComponentModel;
using SRDebugger.Internal;
using SRF.Service;
using UnityEngine.Scripting;

/**
 * Static options container, automatically hooked into SRDebugger for use. This is a good place to add game-specific
 * options using a similar approach to existing properties.
 * */

[Preserve]
public class SROptions : INotifyPropertyChanged
{
    /// <summary>
    /// Current instance of the Options singleton, assigned when SRDebugger is loaded.
    /// </summary>
    public static SROptions Current
    {
        // Null until OnStartup runs after the first scene load.
        get { return _current; }
    }

    /// <summary>
    /// Runs automatically after the first scene loads, creating the singleton and registering it
    /// with SRDebugger's options registry.
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
    public static void OnStartup()
    {
        _current = new SROptions();

        var registry = SRServiceManager.GetService<InternalOptionsRegistry>();
        registry.AddOptionContainer(Current);
    }

    private static SROptions _current;

    /// <summary>
    /// SRDebugger's own change event, raised alongside the INotifyPropertyChanged one.
    /// </summary>
    public event SROptionsPropertyChanged PropertyChanged;

    /// <summary>
    /// Property setters call this so both the SRDebugger listeners and any INotifyPropertyChanged
    /// binding see the change.
    /// </summary>
    public void OnPropertyChanged(string propertyName)
    {
        if (PropertyChanged != null)
        {
            PropertyChanged(this, propertyName);
        }

// For code-gen support
#pragma warning disable 0067
        if (InterfacePropertyChangedEventHandler != null)
#pragma warning restore 
        {
            InterfacePropertyChangedEventHandler(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Kept separate so the interface event can be implemented explicitly without clashing with the
    /// public PropertyChanged of a different delegate type.
    /// </summary>
    private event PropertyChangedEventHandler InterfacePropertyChangedEventHandler;

    event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
    {
        add { InterfacePropertyChangedEventHandler += value; }
        remove { InterfacePropertyChangedEventHandler -= value; }
    }

    /// <summary>
    /// Specify how an option is displayed in the UI. Can be used on properties and methods.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class DisplayNameAttribute : System.ComponentModel.DisplayNameAttribute
    {
        /// <summary>
        /// Re-declared here so option properties can use the short nested name while the behaviour
        /// comes from the base attribute.
        /// </summary>
        public DisplayNameAttribute(string displayName) : base(displayName)
        {

        }
    }

    /// <summary>
    /// Specify priority when displaying properties. Higher priority options appear first.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class SortAttribute : SRDebugger.SortAttribute
    {
        public SortAttribute(int priority) : base(priority)
        {

        }
    }

    /// <summary>
    /// [SRF] Defines the increment (amount) to increment a value by. 
    /// Only works on float/int properties.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class IncrementAttribute : SRDebugger.IncrementAttribute
    {
        public IncrementAttribute(double increment) : base(increment)
        {

        }
    }

    /// <summary>
    /// [SRF] Sets the number range of values (int or float). Only works on float/int properties.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NumberRangeAttribute : SRDebugger.NumberRangeAttribute
    {
        public NumberRangeAttribute(double min, double max)
            : base(min, max)
        {

        }
    }
}
