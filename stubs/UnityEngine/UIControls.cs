// Stand-in for Unity's UnityEngine.UI (the engine is not available here): graphics and controls that hold their values; Button, Slider, InputField and Dropdown raise their events when clicked, moved or typed into.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract partial class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public abstract partial class MaskableGraphic : Graphic { }

    public partial class Image : MaskableGraphic { }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public partial class Text : MaskableGraphic
    {
        public string text { get; set; } = string.Empty;
    }

    public partial struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
    }

    public partial class Selectable : UIBehaviour
    {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public Transition transition { get; set; } = Transition.ColorTint;
        public bool IsInteractable() => interactable;
    }

    public partial class Button : Selectable
    {
        public partial class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        // Stand-in only: what a player's click does; nothing happens while the button is inactive or not interactable.
        public void Click() { if (isActiveAndEnabled && IsInteractable()) onClick.Invoke(); }
    }

    public partial class Slider : Selectable
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }
        public partial class SliderEvent : UnityEvent<float> { }

        float _min, _max = 1f, _value;
        bool _whole;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public Direction direction { get; set; } = Direction.LeftToRight;
        public float minValue { get => _min; set { _min = value; Set(_value, true); } }
        public float maxValue { get => _max; set { _max = value; Set(_value, true); } }
        public bool wholeNumbers { get => _whole; set { _whole = value; Set(_value, true); } }
        public float value { get => _value; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);

        public float ClampValue(float input)
        {
            float v = Mathf.Clamp(input, Mathf.Min(_min, _max), Mathf.Max(_min, _max));
            return _whole ? Mathf.Round(v) : v;
        }

        void Set(float input, bool notify)
        {
            float v = ClampValue(input);
            if (v == _value) return;
            _value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public partial class InputField : Selectable
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public partial class OnChangeEvent : UnityEvent<string> { }
        public partial class SubmitEvent : UnityEvent<string> { }

        string _text = string.Empty;
        int _limit;
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public bool isFocused { get; set; }
        public int characterLimit { get => _limit; set { _limit = Math.Max(0, value); SetText(_text, true); } }
        public string text { get => _text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        // Stand-in only: a player types the text into the field and leaves it (onValueChanged, then onEndEdit).
        public void Type(string input)
        {
            isFocused = true;
            SetText(input, true);
            isFocused = false;
            onEndEdit.Invoke(_text);
        }

        void SetText(string input, bool notify)
        {
            string v = input ?? string.Empty;
            if (_limit > 0 && v.Length > _limit) v = v.Substring(0, _limit);
            if (v == _text) return;
            _text = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public partial class Dropdown : Selectable
    {
        public partial class DropdownEvent : UnityEvent<int> { }
        [Serializable]
        public partial class OptionData
        {
            public OptionData(string text) => this.text = text;
            public string text { get; set; }
        }

        int _value;
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public int value { get => _value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);
        public void AddOptions(List<string> labels) { foreach (var label in labels) options.Add(new OptionData(label)); }
        public void ClearOptions() { options.Clear(); _value = 0; }

        void Set(int input, bool notify)
        {
            int v = options.Count == 0 ? 0 : Mathf.Clamp(input, 0, options.Count - 1);
            if (v == _value) return;
            _value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public static partial class DefaultControls
    {
        public partial struct Resources { }

        // A slider as Unity's "UI > Slider" menu makes it: a 160x20 root with background, fill and handle children.
        public static GameObject CreateSlider(Resources resources)
        {
            var root = new GameObject("Slider", typeof(RectTransform));
            ((RectTransform)root.transform).sizeDelta = new Vector2(160f, 20f);
            var background = Child("Background", root.transform).AddComponent<Image>();
            var fillArea = Child("Fill Area", root.transform);
            var fill = Child("Fill", fillArea.transform).AddComponent<Image>();
            var handleArea = Child("Handle Slide Area", root.transform);
            var handle = Child("Handle", handleArea.transform).AddComponent<Image>();
            // The resources argument is ignored, the children get no sprites or layout, and the
            // slider gets no fill or handle rects, unlike Unity, which sets all of these up.
            var slider = root.AddComponent<Slider>();
            slider.targetGraphic = handle;
            slider.direction = Slider.Direction.LeftToRight;
            return root;
        }

        static GameObject Child(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }
    }
}
