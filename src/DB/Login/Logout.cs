/*
 * Undoes a login: clears the shared flag and user, restores a default avatar and removes the
 * stored id, so the next Start skips auto-login.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DB.Login
{
    public class Logout: MonoBehaviour
    {
        [SerializeField] private RawImage avatar;

        public void LogoutButtonAction()
        {
            CheckLogin.IsLoggedIn = false;
            LoginController.User = null;
            avatar.texture = Resources.Load<Texture2D>("Images/nonLogo");
            PlayerPrefs.DeleteKey("id");
        }
    }
}
