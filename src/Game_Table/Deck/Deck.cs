/*
 * Builds the shuffled draw pile from the events JSON in Resources and keeps it in the static
 * DeckList. It shows the top card's front on firstCard and hides stack images as the pile shrinks.
 * When firstCard is unset, the FirstCard properties fall back to the deck's own transform, unit
 * scale, CardVisualSize and sorting order 0. ResetToInitialState rebuilds the pile and re-enables
 * the images for a new round, and Update deactivates the deck once GameController reports the game
 * has ended. Clicks on child objects arrive through TriggerClick and are rebroadcast as
 * OnCardClicked.
 */
using Game_Table.Cards;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DB.SendGameData;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Serialization;

namespace Game_Table.Deck
{
    public class Deck : MonoBehaviour
    {
        public UnityEngine.UI.Image[] Cards { get; private set; }
        /// <summary>
        /// Static, so TurnController and other classes read and refill it directly; the first
        /// element is shown as the top card.
        /// </summary>
        public static List<Card> DeckList { get; set; }

        public UnityEngine.UI.Image firstCard;
        [FormerlySerializedAs("FirstCardPosition")]
        public Vector3 firstCardPosition;
        public static Action OnCardClicked;
        /// <summary>
        /// The size in UI units that both ApplyCardSize and GetSpriteScale target.
        /// </summary>
        public static readonly Vector2 CardVisualSize = new Vector2(226.2187f, 303.2003f);
        public Vector3 FirstCardWorldPosition => firstCard != null ? firstCard.transform.position : transform.position;
        public Vector3 FirstCardWorldScale => firstCard != null ? firstCard.transform.localScale : Vector3.one;
        public Vector2 FirstCardSize => firstCard != null ? firstCard.rectTransform.rect.size : CardVisualSize;
        public int FirstCardSortingOrder => firstCard != null && firstCard.canvas != null ? firstCard.canvas.sortingOrder : 0;

        public void ApplyCardSize(RectTransform rectTransform)
        {
            if (rectTransform == null)
                return;

            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, CardVisualSize.x);
            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, CardVisualSize.y);
        }

        public Vector3 GetSpriteScale(Sprite sprite)
        {
            if (sprite == null)
                return Vector3.one;

            // For example, bounds of 2.262187 by 3.032003 give a scale of 100 on both axes.
            Vector3 size = sprite.bounds.size;
            if (size.x <= 0f || size.y <= 0f)
                return Vector3.one;

            // Separate x and y factors stretch a sprite whose aspect ratio differs from the
            // card's.
            return new Vector3(CardVisualSize.x / size.x, CardVisualSize.y / size.y, 1f);
        }

        private void Start()
        {
            // Recorded before any card moves, so NextTurn can put firstCard back here.
            firstCardPosition = FirstCardWorldPosition;
            // The index order of Cards follows GetComponentsInChildren; Update uses indexes 0 to
            // 4.
            Cards = GetComponentsInChildren<UnityEngine.UI.Image>();

            DeckList = CreateDeck();
            var card = DeckList.First();
            if (firstCard != null)
            {
                firstCard.sprite = card.FrontImage;
                ApplyCardSize(firstCard.rectTransform);
            }
        }

        public void ResetToInitialState()
        {
            if (Cards == null || Cards.Length == 0)
            {
                // Passing true also collects images on inactive children.
                Cards = GetComponentsInChildren<UnityEngine.UI.Image>(true);
            }

            DeckList = CreateDeck();
            // FirstOrDefault with ?. lets an empty pile leave firstCard without a sprite instead
            // of throwing.
            var card = DeckList.FirstOrDefault();
            if (firstCard != null)
            {
                firstCard.sprite = card?.FrontImage;
            }

            foreach (var image in Cards.Where(image => image != null))
            {
                image.enabled = true;

                var clickCollider = image.GetComponent<BoxCollider2D>();
                if (clickCollider != null)
                {
                    clickCollider.enabled = true;
                }
            }

            // Reactivating undoes the SetActive(false) that Update applies at game end.
            gameObject.SetActive(true);
        }

        private void Update()
        {
            // Acts only at exact counts. At 60 cards, image 4 moves onto image 3 and image 3 is
            // hidden, and so on down to 10. While the count stays on a threshold, the same step
            // repeats each frame with the same result.
            switch (DeckList.Count)
            {
                case 60:
                    Cards[4].transform.position = Cards[3].transform.position;
                    Cards[3].enabled = false;
                    break;
                case 40:
                    Cards[4].transform.position = Cards[2].transform.position;
                    Cards[2].enabled = false;
                    break;
                case 20:
                    Cards[4].transform.position = Cards[1].transform.position;
                    Cards[1].enabled = false;
                    break;
                case 10:
                    Cards[4].transform.position = Cards[0].transform.position;
                    Cards[0].enabled = false;
                    break;
            }

            // Deactivating the deck also stops this Update from running.
            if (GameController.IsGameEnded)
            {
                gameObject.SetActive(false);
            }
        }

        public static List<Card> CreateDeck()
        {
            TextAsset jsonFile = Resources.Load<TextAsset>("events");
            if (jsonFile == null)
            {
                Debug.LogError("events.json не найден");
                return new List<Card>();
            }

            EventWrapper eventsWrapper = JsonConvert.DeserializeObject<EventWrapper>(jsonFile.text);
            // Ordering by fresh GUIDs shuffles the events.
            List<EventJson> events = eventsWrapper.events.OrderBy(_ => Guid.NewGuid()).ToList();
            List<Card> cards = new List<Card>();

            foreach (var e in events)
            {
                // DateTime.Parse reads the string using the current culture.
                var date = DateTime.Parse(e.date);
                // DisplayDate formats the date with Russian month names through the ru-RU culture.
                var eventData = new HistoricalEvent
                {
                    Date = date,
                    Title = e.title,
                    Description = e.description,
                    DisplayDate =
                        date.ToString("d MMMM yyyy года", new CultureInfo("ru-RU"))
                };

                // The JSON id also selects the front sprite inside Card.
                cards.Add(new Card(e.id, eventData));
            }
            
            return cards;
        }

        public void TriggerClick()
        {
            OnCardClicked?.Invoke();
        }
    }

    /// <summary>
    /// Mirrors the JSON root object; CreateDeck reads its events list.
    /// </summary>
    [Serializable]
    public class EventWrapper
    {
        public List<EventJson> events;
    }

    /// <summary>
    /// One JSON event; date stays text until CreateDeck parses it.
    /// </summary>
    [Serializable]
    public class EventJson
    {
        public int id;
        public string date;
        public string title;
        public string description;
    }

    /// <summary>
    /// Per-card event data that CreateDeck builds and Card holds.
    /// </summary>
    [Serializable]
    public class HistoricalEvent
    {
        public DateTime Date;
        public string Title;
        public string DisplayDate;
        public string Description;
    }
}
