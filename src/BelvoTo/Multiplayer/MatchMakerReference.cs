/*
 * Holds the process-wide matchmaker. While nothing is stored, the getter falls back to an
 * Instancing lookup and keeps the result.
 */
using BelvoTo.Utilities;

namespace BelvoTo.Multiplayer
{
	public static class MatchMakerReference
	{
		private static IMatchMaker _instance;

		public static IMatchMaker Implementation
		{
			get
			{
				if (_instance == null)
				{
					_instance = Instancing.Find<IMatchMaker>();
				}

				return _instance;
			}
			set => _instance = value;
		}
	}
}
