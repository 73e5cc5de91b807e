using TorvoLia.Localization;

namespace TorvoLia
{
	/// <summary>
	/// Lifecycle hooks a host forwards to the app manager, plus language and scene queries.
	/// </summary>
	public interface IApplicationManager
	{
		LanguageEnum DefaultLanguage {get; set;}

		LanguageEnum[] GetAvailableLanguages ();

		/// <summary>
		/// Gets the name of the scene
		/// </summary>
		string GetActiveSceneName();

		/// <summary>
		/// Gets the filename of the currently active scenario
		/// </summary>
		string GetScenarioFilename();

		/// <summary>
		/// Called when app manager has loaded
		/// </summary>
		void OnAwake();

		/// <summary>
		/// Called when app manager is ready
		/// </summary>
		void OnStart();

		/// <summary>
		/// Called once per frame update by the host.
		/// </summary>
		void OnUpdate();

		/// <summary>
		/// Called when app manager is destroyed
		/// </summary>
		void OnOnDestroy();

		/// <summary>
		/// Called when the app is about to quit
		/// </summary>
		void OnOnApplicationQuit();

		/// <summary>
		/// Called when the application are being paused, or 
		/// any other event that should result in the application pausing
		/// </summary>
		/// <param name="pauseStatus"></param>
		void OnOnApplicationPause(bool pauseStatus);
	}
}
