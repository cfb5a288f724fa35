/*
 * Builds Card objects from historical events stored as JSON in the "events" resource. The first
 * call to Create or CreateMany parses that resource into a static dictionary keyed by id, and
 * later calls reuse it.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Game_Table.Cards;
using Game_Table.Deck;
using Newtonsoft.Json;
using UnityEngine;

public class CardCatalog
{
    private static Dictionary<int, HistoricalEvent> _eventsById;

    public static Card Create(int id)
    {
        EnsureLoaded();
        // An id that is not in the data throws KeyNotFoundException.
        return new Card(id, _eventsById[id]);
    }

    public static List<Card> CreateMany(IEnumerable<int> ids)
    {
        EnsureLoaded();
        return ids.Select(Create).ToList();
    }

    private static void EnsureLoaded()
    {
        if (_eventsById != null)
        {
            return;
        }

        var textAsset = Resources.Load<TextAsset>("events");
        var wrapper = JsonConvert.DeserializeObject<EventWrapper>(textAsset.text);

        // Duplicate ids in the JSON make ToDictionary throw. DateTime.Parse reads each date with
        // the current culture, while DisplayDate is formatted with ru-RU month names.
        _eventsById = wrapper.events.ToDictionary(e => e.id, e =>
        {
            var date = System.DateTime.Parse(e.date);
            return new HistoricalEvent
            {
                Date = date,
                Title = e.title,
                Description = e.description,
                DisplayDate = date.ToString("d MMMM yyyy года", new CultureInfo("ru-RU"))
            };
        });
    }
}
