/*
 * Value type describing one listed room: its name, capacity, current occupancy, a Refreshed flag,
 * an optional password and lobby properties. Copies of an entry share the same LobbyProperties
 * dictionary, because only the reference is copied.
 */
using System.Collections.Generic;

namespace BelvoTo.Multiplayer
{
	public struct RoomEntry
	{
		public string Name;
		public int MaxPlayers;
		public int CurrentPlayers;
		public bool Refreshed;
		public string Password;
		public Dictionary<string, string> LobbyProperties;

		public RoomEntry( string name, int maxPlayers, int currentPlayers, bool refreshed, string password, Dictionary<string, string> lobbyProperties )
		{
			this.Name = name;
			this.MaxPlayers = maxPlayers;
			this.CurrentPlayers = currentPlayers;
			this.Refreshed = refreshed;
			this.Password = password;
			this.LobbyProperties = lobbyProperties;
		}
	}
}
