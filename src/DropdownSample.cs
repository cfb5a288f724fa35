/*
 * Shows the two dropdowns' selected indices in a text label when a button is clicked, or an error
 * message instead.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class DropdownSample : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI text;

    [SerializeField]
    private TMP_Dropdown dropdownWithoutPlaceholder, dropdownWithPlaceholder;

    public void OnButtonClick()
    {
        // Only the placeholder dropdown's value decides between the two messages.
        text.text = dropdownWithPlaceholder.value > -1 ?
            $"Selected values:\n" +
            $"{dropdownWithoutPlaceholder.value} - {dropdownWithPlaceholder.value}"
            : "Error: Please make a selection"; 
    }
}
