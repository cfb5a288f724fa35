/*
 * Data shapes for the login API's JSON, mapped by JsonProperty names: a user record, a response
 * that wraps it with a message and optional errors, and per-field error lists.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace DB.Login
{
    public class LoginData
    {
        [JsonProperty("id")] public int Id;
        [JsonProperty("name")] public string Name;
        [JsonProperty("email")] public string Email;
        [JsonProperty("password")] public string Password;
        [JsonProperty("avatar")] public string Avatar;
        [JsonProperty("admin")] public int Admin;
        [JsonProperty("banned_at")] public string BannedAt;
    }

    public class LoginResponse
    {
        [JsonProperty("user")] public LoginData User;
        [JsonProperty("message")] public string Message;
        [JsonProperty("errors")]
        [CanBeNull]
        public LoginErrors Errors { get; set; }
    }

    /// <summary>
    /// Either list may be null or empty; ShowValidationErrors shows only the first entry of each.
    /// </summary>
    public class LoginErrors
    {
        [JsonProperty("email")]
        public List<string> Email { get; set; }

        [JsonProperty("password")]
        public List<string> Password { get; set; }
    }
}
