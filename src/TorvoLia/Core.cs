using BelvoTo.CSharpUtil;
using TorvoLia.Localization;

namespace TorvoLia
{
    /// <summary>
    /// Static service slots set by the host at startup; each is null until assigned.
    /// </summary>
    public class Core : global::BelvoTo.CSharpUtil.CSharpSingleton<global::TorvoLia.Core>
    {

        /// <summary>
        /// The system for the current platform target (Windows, Mac, Linux or Android).
        /// </summary>
        public static ISystem System;

        /// <summary>
        /// The log handler that the user specifies to take handling of all logging and errors
        /// </summary>
        public static ILog Log;

        /// <summary>
        /// This field holds the interface which used to operating the app manager.
        /// </summary>
        public static IApplicationManager ApplicationManager;

        /// <summary>
        /// This holds the currently active localization manager that is used to keep track of changes to active language in the application
        /// </summary>
        public static ILocalizationManager LocalizationManager;

        /// <summary>
        /// This holds the currently active text-to-speech manager that is used to keep track of changes to active language in the application
        /// </summary>
        public static ITextToSpeechManager TextToSpeechManager;



    }
}
