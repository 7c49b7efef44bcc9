// Stand-in for Jotunn's Jotunn.Managers.GUIManager (Jotunn is not available here): a front canvas and the panels, buttons,
// input fields and dropdowns Jotunn builds, made of the UnityEngine.UI stand-in's components.
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public partial class GUIManager : IManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        public Color ValheimOrange = new Color(1f, 0.631f, 0.235f, 1f);

        static GameObject front;
        TMP_FontAsset averia;

        // The canvas custom GUI goes on, drawn over the game's own GUI; made on first use (again after it was destroyed).
        public static GameObject CustomGUIFront
        {
            get
            {
                if (front == null)
                {
                    front = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas));
                    var canvas = front.GetComponent<Canvas>();
                    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    canvas.sortingOrder = 2;
                    ((RectTransform)front.transform).sizeDelta = new Vector2(1920f, 1080f);
                }
                return front;
            }
        }

        public TMP_FontAsset TMP_AveriaSansLibre => averia ??= new TMP_FontAsset { name = "Valheim-AveriaSansLibre" };

        // Whether custom GUI has taken the player's input away from the game.
        public static bool InputBlocked { get; private set; }
        public static void BlockInput(bool state) => InputBlocked = state;

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f, bool draggable = true)
            => Create("WoodPanel", parent, anchorMin, anchorMax, position, width, height, typeof(Image));

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f)
        {
            var go = Create("Button", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Button));
            go.GetComponent<Button>().targetGraphic = go.GetComponent<Image>();
            Label("Text", go.transform, text);
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, InputField.ContentType contentType = InputField.ContentType.Standard,
            string placeholderText = null, int fontSize = 16, float width = 0f, float height = 0f)
        {
            // contentType and fontSize are not applied in this stub, whereas Jotunn sets both on
            // the input field and its text.
            var go = Create("InputField", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(InputField));
            go.GetComponent<InputField>().targetGraphic = go.GetComponent<Image>();
            Label("Placeholder", go.transform, placeholderText ?? string.Empty);
            Label("Text", go.transform, string.Empty);
            return go;
        }

        public GameObject CreateDropDown(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, int fontSize = 16, float width = 0f, float height = 0f)
        {
            // fontSize is ignored here; Jotunn uses it for the dropdown's text.
            var go = Create("Dropdown", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Dropdown));
            go.GetComponent<Dropdown>().targetGraphic = go.GetComponent<Image>();
            Label("Label", go.transform, string.Empty);
            return go;
        }

        // Valheim's look: a dark track, an orange fill, a light handle.
        public void ApplySliderStyle(Slider slider)
        {
            foreach (var image in slider.GetComponentsInChildren<Image>(true))
                image.color = image.gameObject.name switch
                {
                    "Background" => new Color(0.1f, 0.1f, 0.1f, 0.8f),
                    "Fill" => ValheimOrange,
                    "Handle" => new Color(0.9f, 0.9f, 0.9f, 1f),
                    _ => image.color,
                };
        }

        static GameObject Create(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, params Type[] components)
        {
            var go = new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray());
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width > 0f ? width : rect.sizeDelta.x, height > 0f ? height : rect.sizeDelta.y);
            return go;
        }

        // A text child stretched over its parent.
        static Text Label(string name, Transform parent, string text)
        {
            var go = Create(name, parent, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, typeof(Text));
            ((RectTransform)go.transform).sizeDelta = Vector2.zero;
            var label = go.GetComponent<Text>();
            label.text = text ?? string.Empty;
            label.raycastTarget = false;
            return label;
        }
    }
}
