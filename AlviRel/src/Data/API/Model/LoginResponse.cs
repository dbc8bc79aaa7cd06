/*
 * Login reply carrying the token string under "token".
 */
using Newtonsoft.Json;

namespace AlviRel.Data.API.Model
{
    public class LoginResponse : Response
    {
        [JsonProperty("token")]
        public string Token { get; set; }
    }
}
