/*
 * Maps the user record returned by the backend. The JSON key "email" fills Username and "name"
 * fills DisplayName, and the access response lists the user's organizations with their workspaces,
 * the meetings and an edit-lock flag.
 */
using Newtonsoft.Json;

namespace BelvoTo.InternalBackend
{
	public class UserInfo
	{
		[JsonProperty("email")]
		public string Username;

		[JsonProperty("name")]
		public string DisplayName;

		[JsonProperty("customData")]
		public string CustomUserData;

		[JsonProperty("userAccessResponse")]
		public UserAccessResponse UserAccessResponse;
	}

	public class UserAccessResponse
	{
		/// <summary>
		/// These properties have no explicit name. Newtonsoft matches the keys "organizationAccess"
		/// and "meetings" by name, ignoring case when reading.
		/// </summary>
		public OrganizationAccess[] organizationAccess { get; set; }
		public Modules.BackendConnection.SynergyMeeting[] meetings { get; set; }

		[JsonProperty("editLocked")]
		public bool EditLocked {get; set;}
	}

	public class OrganizationAccess
	{
		[JsonProperty("organizationIdentifier")]
		public string OrganizationId;

		[JsonProperty("organizationName")]
		public string OrganizationName;

		[JsonProperty("workspaceAccess")]
		public WorkspaceAccess[] Workspaces;
	}
}
