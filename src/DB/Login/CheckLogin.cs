/*
 * Copies the static login flag into the header labels every frame. When logged in, it hides the
 * register and login labels and shows game history, the username and logout; otherwise it does the
 * reverse. Other scripts only flip IsLoggedIn, and this poll picks up the change on the next
 * frame.
 */
using TMPro;
using UnityEngine;

namespace DB.Login
{
    public class CheckLogin: MonoBehaviour
    {
        [SerializeField] private GameObject loginForm;
        [SerializeField] private TextMeshProUGUI registerUrl;
        [SerializeField] private TextMeshProUGUI gameHistoryUrl;
        [SerializeField] private TextMeshProUGUI username;
        [SerializeField] private TextMeshProUGUI login;
        [SerializeField] private TextMeshProUGUI logout;
        /// <summary>
        /// Static, so LoginController sets it and Logout clears it without needing a reference to
        /// this component; every instance shares it.
        /// </summary>
        public static bool IsLoggedIn;

        private void Update()
        {
            if (IsLoggedIn)
            {
                registerUrl.text = "";
                registerUrl.enabled = false;
                gameHistoryUrl.text = "История игр";
                gameHistoryUrl.enabled = true;
                if (LoginController.User != null)
                {
                    username.text = LoginController.User.Name;
                }
                login.text = "";
                login.enabled = false;
                logout.text = "Выйти";
                logout.enabled = true;
            }
            else
            {
                registerUrl.text = "Зарегистрироваться";
                registerUrl.enabled = true;
                gameHistoryUrl.text = "";
                gameHistoryUrl.enabled = false;
                username.text = "";
                login.text = "Войти";
                login.enabled = true;
                logout.text = "";
                logout.enabled = false;
            }
        }
    }
}
