/*
 * Pairs an event's data with an id, loads the front and back sprites from Resources at
 * construction, and exposes the event's date directly.
 */
using System;
using Game_Table.Deck;
using UnityEngine;

namespace Game_Table.Cards
{
    public class Card
    {
        public readonly int Id;
        public readonly Sprite FrontImage;
        public readonly Sprite BackImage;
        private readonly HistoricalEvent _eventData;

        public DateTime Date => _eventData.Date;

        public Card(int id, HistoricalEvent eventData)
        {
            Id = id;
            _eventData = eventData;

            FrontImage = Resources.Load<Sprite>($"Images/Cards/{id}-1");
            // A description equal to the empty string picks the second back sprite; any other
            // value, including null, picks the first.
            BackImage = Resources.Load<Sprite>(eventData.Description != ""
                ? "Images/Cards/back image"
                : "Images/Cards/back image without info");
        }

        public HistoricalEvent GetEventData()
        {
            return _eventData;
        }
    }
}
