/*
 * Writes the application version into the attached TextMeshPro text once, at Start.
 */
using UnityEngine;
using TMPro;

[RequireComponent(typeof(TextMeshProUGUI))]
public class GameVersion : MonoBehaviour
{
    private void Start()
    {
        TMP_Text text = GetComponent<TextMeshProUGUI>();
        
        text.text = Application.version;
    }
}
