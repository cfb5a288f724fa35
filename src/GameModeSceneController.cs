/*
 * Switches the scene between the bot and online layouts when it loads, then resets the table state
 * on Start.
 */
using UnityEngine;

public class GameModeSceneController : MonoBehaviour
{
    [SerializeField] private GameObject[] singleObjects;
    [SerializeField] private GameObject[] onlineObjects;
    [SerializeField] private Canvas canvas;

    /// <summary>
    /// The mode is read once when this component is created, so it must be set before then.
    /// </summary>
    private readonly bool _botsMode = GameModeConfig.Mode == GameMode.Bots;

    private void Awake()
    {
        for (var i = 0; i < singleObjects.Length; i++)
        {
            singleObjects[i].SetActive(_botsMode);
        }

        for (var i = 0; i < onlineObjects.Length; i++)
        {
            onlineObjects[i].SetActive(!_botsMode);
        }

        canvas.GetComponent<PlayerKeys>().enabled = _botsMode;
    }

    private void Start()
    {
        DB.SendGameData.GameController.ResetTableState();
    }
}
