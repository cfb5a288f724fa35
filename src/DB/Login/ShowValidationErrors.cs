/*
 * Shows the first email message and the first password message from a failed login, and listens to
 * LoginController's static event only while enabled.
 */
using TMPro;
using UnityEngine;

namespace DB.Login
{
    public class ShowValidationErrors : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI emailError;
        [SerializeField] private TextMeshProUGUI passwordError;

        private void ShowErrors(LoginResponse response)
        {
            // Both labels are cleared first, so a field that no longer has an error loses its old
            // message.
            emailError.text = string.Empty;
            passwordError.text = string.Empty;

            if (response.Errors == null) return;

            if (response.Errors.Email != null && response.Errors.Email.Count > 0)
            {
                emailError.text = response.Errors.Email[0];
            }

            if (response.Errors.Password != null && response.Errors.Password.Count > 0)
            {
                passwordError.text = response.Errors.Password[0];
            }
        }

        private void OnEnable()
        {
            // The event is static, so without the matching removal in OnDisable a destroyed
            // component would stay subscribed.
            LoginController.OnValidationError += ShowErrors;
        }

        private void OnDisable()
        {
            LoginController.OnValidationError -= ShowErrors;
        }
    }
}
