/*
 * Sets the assigned TextMeshPro input field to password content type when the component starts.
 */
using TMPro;
using UnityEngine;

namespace Game_Table
{
    public class PasswordField : MonoBehaviour
    {
        [SerializeField] private TMP_InputField passwordInputField;
        
        private void Start()
        {
            passwordInputField.contentType = TMP_InputField.ContentType.Password;
        }
    }
}
