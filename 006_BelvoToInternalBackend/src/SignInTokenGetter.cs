using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BelvoTo.InternalBackend
{
    /// <summary>
    /// The backend client's token getter for a plain sign-in: the user name and password go as a
    /// form to {baseUrl}/auth/token, and the access token it answers is kept until it expires.
    /// Hand GetToken to BackendConnection as its authenticationTokenGetter.
    /// </summary>
    public class SignInTokenGetter
    {
        private readonly string _tokenUrl;
        private readonly string _username;
        private readonly string _password;
        private string _token;
        private DateTime _expires;

        public SignInTokenGetter(string baseUrl, string username, string password)
        {
            _tokenUrl = baseUrl.TrimEnd('/') + "/auth/token";
            _username = username;
            _password = password;
        }

        /// <summary>
        /// Throws when the sign-in is refused; the client then answers its request with 401.
        /// </summary>
        public async Task<string> GetToken(CancellationToken cancellationToken)
        {
            if (_token != null && DateTime.UtcNow < _expires)
            {
                return _token;
            }
            using (HttpClient client = SXRHTTP.NewHttpClient(null, false))
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "username", _username }, { "password", _password } });
                HttpResponseMessage response = await client.PostAsync(_tokenUrl, form, cancellationToken);
                response.EnsureSuccessStatusCode();
                var answer = JObject.Parse(await response.Content.ReadAsStringAsync());
                _token = (string)answer["access_token"];
                _expires = DateTime.UtcNow.AddSeconds((double)answer["expires_in"]);
                return _token;
            }
        }
    }
}
