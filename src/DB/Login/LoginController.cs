/*
 * Logs a user in against a web API and keeps the result in static state for the rest of the game.
 * A button click posts the typed email and password to the login route, while Start posts a stored
 * player id to the enter route instead. On success it stores the user, sets the shared login flag,
 * saves the id to PlayerPrefs and then downloads the avatar. A 422 or 401 answer is parsed and
 * passed to validation listeners; any other failure is only logged.
 */
using System;
using System.Collections;
using System.Text;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Newtonsoft.Json;

namespace DB.Login
{
    public class LoginController : MonoBehaviour
    {
        [SerializeField] private String apiLoginRoute;
        [SerializeField] private String apiEnterRoute;
        [SerializeField] private TMP_InputField email;
        [SerializeField] private TMP_InputField password;
        
        [SerializeField] private String storageRoute;
        public RawImage avatar;
        /// <summary>
        /// Null until a request succeeds, and null again after Logout; CheckLogin and
        /// GameController read it.
        /// </summary>
        [CanBeNull] public static LoginData User;
        
        /// <summary>
        /// Raised only for 401 or 422 answers whose errors hold at least one email or password
        /// message.
        /// </summary>
        public static Action<LoginResponse> OnValidationError;

        public void OnLoginButtonClick()
        {
            StartCoroutine(DBConnect());
        }

        private void Start()
        {
            if (PlayerPrefs.HasKey("id"))
            {
                // The id is stored as a string and parsed back to an int before sending; int.Parse
                // throws if the stored text is not a whole number.
                StartCoroutine(DBConnect(JsonConvert.SerializeObject(new { id = int.Parse(PlayerPrefs.GetString("id")) })));
            }
        }
        
        private IEnumerator DBConnect(string stringData = null)
        {
            var data = new
            {
                email = email.text,
                password = password.text
            };
            
            var jsonData = JsonConvert.SerializeObject(data);
            // A non-null argument replaces the form body and also selects the enter route below,
            // so the email and password fields are ignored for auto-login.
            if (stringData != null)
            {
                jsonData = stringData;
            }
            using var request = CreateRequest(stringData != null ? apiEnterRoute : apiLoginRoute, jsonData, "POST");
            yield return request.SendWebRequest();
            
            if (request.result == UnityWebRequest.Result.Success)
            {
                User = JsonConvert.DeserializeObject<LoginResponse>(request.downloadHandler.text).User;
                CheckLogin.IsLoggedIn = true;
                if (User != null)
                {
                    PlayerPrefs.SetString("id", User.Id.ToString());
                }
                // Avatar is a path appended to storageRoute; with no avatar the coroutine ends and
                // the current texture stays.
                if (User?.Avatar == null) yield break;
                var url = storageRoute + User.Avatar;
                using var loadUserAvatar = UnityWebRequestTexture.GetTexture(url);

                yield return loadUserAvatar.SendWebRequest();

                if (loadUserAvatar.result == UnityWebRequest.Result.Success)
                {
                    var textureAvatar = DownloadHandlerTexture.GetContent(loadUserAvatar);
                    avatar.texture = textureAvatar;
                }
            }
            else
            {
                if (request.responseCode == 422 || request.responseCode == 401)
                {
                    try
                    {
                        var errorResponse = JsonConvert.DeserializeObject<LoginResponse>(request.downloadHandler.text);
                        if (errorResponse == null)
                        {
                            Debug.LogError("Failed to deserialize error response");
                            yield break;
                        }

                        if (errorResponse.Errors?.Email?.Count > 0 || errorResponse.Errors?.Password?.Count > 0)
                        {
                            OnValidationError?.Invoke(errorResponse);
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError("Error parsing error response: " + ex.Message);
                    }
                }
                else
                {
                    Debug.LogError("Request error: " + request.error);
                }
            }
        }

        /// <summary>
        /// The JSON string is sent as UTF-8 bytes, and the reply is buffered so
        /// downloadHandler.text can be read; callers dispose the request.
        /// </summary>
        static UnityWebRequest CreateRequest(string url, string json, string method = "GET")
        {
            var request = new UnityWebRequest(url, method);

            var bodyRaw = Encoding.UTF8.GetBytes(json);
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Accept", "application/json");
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("X-Unity-Token", "YOUR_UNITY_TOKEN");

            return request;
        }
    }
}
