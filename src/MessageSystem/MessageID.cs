/*
 * Lists the ids that messages are sent under. MessageManager sizes its observer array from the
 * count of names here and indexes it by each value's integer, so None is slot 0. Inserting a name
 * shifts the integers of every later entry.
 */
namespace MessageSystem
{
	public enum MessageID
	{
		None,
		ScenarioLoaded,
		ScenarioUpdated,
		ScenarioFinished,

		LanguageLoaded,
		LanguageChanged,
		LocalAvatarSpawned,
		NonLocalAvatarSpawned,
		OnWandEnabled,
		OnWandDisabled,
		OnPointerOver,
		OnPointerExit,

		OnSelectDown,
		OnSelectUp,

		OnTorvoLiaCoreInitalized,
		OnTorvoLiaCoreDestroyed,

		OnTorvoLiaSingletonSetup,
		OnTorvoLiaSingletonTeardown,

		OnApplicationPause,
		OnSceneLoaded,
		OnSceneChanged,
		OnSceneSetup,
		OnSceneStart,
		OnSceneTeardown,

		OnLoadScenario,
		OnScenarioStart,
		OnScenarioEnd,

		OnTextToSpeechManagerLanguageChanged,

		OnAddToHighLightLayer,
		OnRemoveFromHighLightLayer,

		OnInteractionModeChanged,
		ScenarioCancelled,
		ScenarioStarted
    }
}
