/*
 * Maps a backend user record from JSON, binding the keys id, email, workspace and role onto
 * fields.
 */
using Newtonsoft.Json;

namespace BelvoTo.InternalBackend
{
    public class BackendUserInfo
    {
        [JsonProperty("id")]
        public string Id;

        [JsonProperty("email")]
        public string Email;

        [JsonProperty("workspace")]
        public string Workspace;

        [JsonProperty("role")]
        public SynergyRole Role;
    }
}
