/*
 * Opens a URL in the system browser. In profile mode it appends "/" and the logged-in user's name,
 * for example "base/alice", and it does nothing when no user is logged in.
 */
using DB.Login;
using UnityEngine;


namespace Game_Table
{
    public class URLOpener : MonoBehaviour
    {
        [SerializeField] private bool isPlayerProfileLink;

        public void OpenURL(string url)
        {
            if (isPlayerProfileLink)
            {
                if (LoginController.User != null)
                {
                    
                    Application.OpenURL(url + "/" + LoginController.User.Name);
                }
            }
            else
            {
                Application.OpenURL(url);
            }
        }
    }
}
