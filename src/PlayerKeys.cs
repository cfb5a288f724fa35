/*
 * Toggles the escape window with each Escape press, starting with show.
 */
using UnityEngine;

public class PlayerKeys : MonoBehaviour
{
    [SerializeField] private GameObject escWindow;

    private bool _escClicked;

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            escWindow.SetActive(!_escClicked);
            _escClicked = !_escClicked;
        }
    }
}
