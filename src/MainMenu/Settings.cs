/*
 * Applies and saves the music volume and the screen resolution. Start restores each value from
 * PlayerPrefs if it is saved. Otherwise it applies the current UI value, which also saves it.
 * After that, the slider and the dropdown call the setters.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Audio;
using TMPro;

namespace MainMenu
{
    public class Settings : MonoBehaviour
    {
        [SerializeField] private AudioMixer audioMixer;
        [SerializeField] private Slider volumeSlider;
        [SerializeField] private Dropdown dropdown;

        /// <summary>
        /// Writes the volume to the mixer's "Music" parameter and saves the raw slider value so
        /// LoadVolume can put it back on the slider.
        /// </summary>
        public void SetMusicVolume()
        {
            // Slider value is linear: 1 maps to 0 dB, 0.5 to about -6 dB, and 0.0001 or less to
            // -80 dB, the mixer's floor.
            var volume = volumeSlider.value;

            // Convert to decibels for audio mixer
            audioMixer.SetFloat("Music", Mathf.Log10(Mathf.Max(volume, 0.0001f)) * 20);
            // Save the linear slider value
            PlayerPrefs.SetFloat("MusicVolume", volume);
        }

        /// <summary>
        /// Dropdown indexes 0 to 3 select fixed full-screen sizes, and each choice is saved under
        /// "Resolution".
        /// </summary>
        public void SetResolution()
        {
            switch (dropdown.value)
            {
                case 0:
                    Screen.SetResolution(1920, 1080, true);
                    PlayerPrefs.SetInt("Resolution", 0);
                    break;
                case 1:
                    Screen.SetResolution(1366, 768, true);
                    PlayerPrefs.SetInt("Resolution", 1);
                    break;
                case 2:
                    Screen.SetResolution(1280, 720, true);
                    PlayerPrefs.SetInt("Resolution", 2);
                    break;
                case 3:
                    Screen.SetResolution(720, 400, true);
                    PlayerPrefs.SetInt("Resolution", 3);
                    break;
                default:
                    // Any other index uses the monitor's current resolution and saves nothing, so
                    // Start will run this again on the next launch.
                    Screen.SetResolution(Screen.currentResolution.width, Screen.currentResolution.height, true);
                    break;
            }
        }

        /// <summary>
        /// Volume is handled before resolution, and the two are independent. If a key is missing,
        /// the current UI value is applied and then saved.
        /// </summary>
        private void Start()
        {
            if (PlayerPrefs.HasKey("MusicVolume"))
            {
                LoadVolume();
            }
            else
            {
                SetMusicVolume();
            }

            if (PlayerPrefs.HasKey("Resolution"))
            {
                LoadResolution();
            }
            else
            {
                SetResolution();
            }
        }

        private void LoadResolution()
        {
            // Setting the dropdown value here can also fire its change event, and then
            // SetResolution is called again.
            dropdown.value = PlayerPrefs.GetInt("Resolution");
            SetResolution();
        }

        private void LoadVolume()
        {
            volumeSlider.value = PlayerPrefs.GetFloat("MusicVolume");
            SetMusicVolume();
        }
    }
}
