namespace TorvoLia
{
	/// <summary>
	/// Platform facts and paths filled in by the host at startup.
	/// </summary>
	public interface ISystem
	{
		/// <summary>
		/// Gets or sets a value indicating whether this project isrunning on Unity editor
		/// </summary>
		bool IsUnityEditor { get; set; }

		/// <summary>
		/// Gets the data path.
		/// </summary>
		/// <value>The data path.</value>
		string DataPath { get; set; }

		/// <summary>
		/// Gets the streaming assets path.
		/// </summary>
		/// <value>The streaming assets path.</value>
		string StreamingAssetsPath { get; set; }
    }
}
