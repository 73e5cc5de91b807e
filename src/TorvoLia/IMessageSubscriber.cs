namespace TorvoLia
{
	/// <summary>
	/// Set up and tear down subscriptions in pairs so no handler outlives its owner.
	/// </summary>
	public interface IMessageSubscriber
	{
		/// <summary>
		/// Loads the singleton.
		/// </summary>
		void Initialize ();

		/// <summary>
		/// Destroys the singleton.
		/// </summary>
		void Destroy ();

		/// <summary>
		/// Hook up event subscriptions to this singleton
		/// </summary>
		void SetupMessageSubscription ();

		/// <summary>
		/// Clean up / remove event subscriptions to this singleton
		/// </summary>
		void TearDownMessageSubscription ();
	}
}
