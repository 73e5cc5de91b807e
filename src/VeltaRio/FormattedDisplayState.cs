using Synergy.StateManager;
using UnityEngine;


/// <summary>
/// Contains values (name space etc.) of a piece of content that has been "scraped" on the client
/// so that they can be accessed for display (and other uses). The same content could be displayed in
/// several UI elements and the concrete values do not change between instances of the same content, therefor
/// the logic here is that the values should are set once from the source of inspiration and subsequently accessed
/// by other parts of the code. Only platform and player specific values should be cached in non-State varaiables,
/// other values should be assumed to change at any time that the language of the player changes - these values should
/// also be lazily stored as state at the moment required for efficiency.
/// </summary>
namespace VeltaRio
{
    /// <summary>
    /// Holds the locale-based display name for one piece of content; per the summary above, it is
    /// set once and read by every UI element showing that content.
    /// </summary>
    public class FormattedDisplayState : Synergy.StateManager.StateHolder<FormattedDisplayState>
    {      
        /// <summary>
        /// A formatted display name that bases the name on the locale 
        /// </summary>
        [Synergy.StateManager.SetAndBroadcast]
        public StateField<string> FormattedDisplayName = new StateField<string>();
    }

}
