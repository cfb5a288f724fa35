/*
 * Menu button handlers. Each one writes the chosen mode, and for bot games the difficulty, into
 * static config and then loads the game table scene. Those values have to be set before the load
 * so the new scene can read them.
 */
using MainMenu.BotDifficulty;
using Game_Table.Enums;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace MainMenu
{
    public class MainMenu : MonoBehaviour
    {
        /// <summary>
        /// Because the scene is loaded by its asset path, this path must match a scene listed in
        /// the build settings.
        /// </summary>
        private const string GameTableScenePath = "Assets/Scenes/GameTable.unity";

        [SerializeField] private TMP_InputField joinCode;

        public void StartEasyGame()
        {
            GameModeConfig.Mode = GameMode.Bots;
            BotDifficulty.BotDifficulty.SetDifficulty(AIStrategy.Easy);
            SceneManager.LoadSceneAsync(GameTableScenePath);
        }

        public void StartHardGame()
        {
            GameModeConfig.Mode = GameMode.Bots;
            BotDifficulty.BotDifficulty.SetDifficulty(AIStrategy.Hard);
            SceneManager.LoadSceneAsync(GameTableScenePath);
        }

        public void CreateRoom()
        {
            GameModeConfig.Mode = GameMode.MultiplayerHost;
            SceneManager.LoadSceneAsync(GameTableScenePath);
        }

        public void JoinRoom()
        {
            GameModeConfig.Mode = GameMode.MultiplayerClient;
            // The code is normalised before it is stored, so " ab12 " becomes "AB12".
            GameModeConfig.JoinCode = joinCode.text.Trim().ToUpperInvariant();

            SceneManager.LoadSceneAsync(GameTableScenePath);
        }

        public void QuitGame()
        {
            Application.Quit();
        }
    }
}
