/*
 * Maps the JSON keys game_mode_id and game_time onto two integer properties.
 */
using Newtonsoft.Json;

namespace DB
{
    public class Game
    {
        [JsonProperty("game_mode_id")]
        public int GameModeId { get; set; }
        
        [JsonProperty("game_time")]
        public int GameTime { get; set; }
    }
}
