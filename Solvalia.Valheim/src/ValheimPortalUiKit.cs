/*
 * Builds uGUI widgets for portal-management panels: plain containers, dark wells, dividers,
 * TextMeshPro labels, buttons and sliders. Every builder finishes with Place, so callers position
 * widgets from the parent's top-left corner, with x growing right and y growing down. Buttons and
 * sliders are cloned from the game's inventory controls when InventoryGui.instance provides them,
 * so they keep the native look. Otherwise Jotunn's GUIManager or Unity's DefaultControls builds a
 * substitute. Labels borrow the font of the native button's label when one exists.
 */
namespace Solvalia.Valheim;

internal static class ValheimPortalUiKit
{
    /// <summary>
    /// Shared tints; Off is the colour every Button caption is given.
    /// </summary>
    internal static readonly UnityEngine.Color On = new(.55f, .9f, .45f);
    internal static readonly UnityEngine.Color Off = new(.82f, .82f, .82f);
    internal static readonly UnityEngine.Color Dim = new(.66f, .61f, .52f);
    /// <summary>
    /// Black at 35% alpha, drawn behind grouped content by Well.
    /// </summary>
    internal static readonly UnityEngine.Color WellColor = new(0, 0, 0, .35f);
    internal static readonly UnityEngine.Color DividerColor = new(.85f, .6f, .25f, .35f);

    /// <summary>
    /// Pins anchors and pivot to the parent's top-left, so anchoredPosition is the widget's
    /// top-left offset. y is negated so callers count downward; for example, y = 40 puts the top
    /// edge 40 units below the parent's top. The cast needs go to already carry a RectTransform.
    /// </summary>
    internal static void Place(UnityEngine.GameObject go, float x, float y, float width, float height,
        UnityEngine.Transform parent)
    {
        var rect = (UnityEngine.RectTransform)go.transform;
        // Reparents only when needed. worldPositionStays is false, so the local values set below
        // are not adjusted from the old world position.
        if (rect.parent != parent) rect.SetParent(parent, false);
        rect.anchorMin = new(0, 1);
        rect.anchorMax = new(0, 1);
        rect.pivot = new(0, 1);
        rect.sizeDelta = new(width, height);
        rect.anchoredPosition = new(x, -y);
    }

    /// <summary>
    /// Empty, invisible RectTransform used to group other widgets at one offset.
    /// </summary>
    internal static UnityEngine.RectTransform Container(string name, UnityEngine.Transform parent,
        float x, float y, float width, float height)
    {
        var go = new UnityEngine.GameObject(name, typeof(UnityEngine.RectTransform));
        Place(go, x, y, width, height, parent);
        return (UnityEngine.RectTransform)go.transform;
    }

    /// <summary>
    /// Unlike Divider, this leaves the Image's raycastTarget as it is.
    /// </summary>
    internal static UnityEngine.RectTransform Well(UnityEngine.Transform parent, string name,
        float x, float y, float width, float height)
    {
        var go = new UnityEngine.GameObject(name, typeof(UnityEngine.RectTransform), typeof(UnityEngine.UI.Image));
        Place(go, x, y, width, height, parent);
        go.GetComponent<UnityEngine.UI.Image>().color = WellColor;
        return (UnityEngine.RectTransform)go.transform;
    }

    internal static void Divider(UnityEngine.Transform parent, float x, float y, float width,
        float height = 1f)
    {
        // Default height 1 gives a hairline; raycasts are turned off so the strip never takes
        // clicks meant for what lies under it.
        var go = new UnityEngine.GameObject("Divider", typeof(UnityEngine.RectTransform), typeof(UnityEngine.UI.Image));
        Place(go, x, y, width, height, parent);
        var image = go.GetComponent<UnityEngine.UI.Image>();
        image.color = DividerColor;
        image.raycastTarget = false;
    }

    internal static TMPro.TMP_Text Label(UnityEngine.Transform parent, string value,
        float x, float y, float width, float height, int size, UnityEngine.Color color,
        TMPro.TextAlignmentOptions alignment = TMPro.TextAlignmentOptions.Left, bool wrap = false, bool autoHeight = false)
    {
        var go = new UnityEngine.GameObject("Label", typeof(UnityEngine.RectTransform));
        // The object stays inactive while the TextMeshProUGUI is added and configured, and is
        // enabled only at the end.
        go.SetActive(false);
        Place(go, x, y, width, height, parent);
        var text = go.AddComponent<TMPro.TextMeshProUGUI>();
        // Prefer the font of the game's own label, then fall back to Jotunn's.
        var native = NativeLabel();
        if (native != null)
        {
            text.font = native.font;
            text.fontSharedMaterial = native.fontSharedMaterial;
        }
        else if (Jotunn.Managers.GUIManager.Instance.TMP_AveriaSansLibre != null)
        {
            text.font = Jotunn.Managers.GUIManager.Instance.TMP_AveriaSansLibre;
        }
        // Requested sizes are scaled by 1.1; for example, 15 becomes 16.5, and the same value caps
        // auto-sizing below.
        text.fontSize = size * 1.1f;
        text.color = color;
        text.alignment = alignment;
        text.text = value;
        text.raycastTarget = false;
        // autoHeight implies wrapping, so an auto-sized label shrinks wrapped lines rather than
        // one long line.
        wrap |= autoHeight;
        text.textWrappingMode = wrap ? TMPro.TextWrappingModes.Normal : TMPro.TextWrappingModes.NoWrap;
        // Wrapped text that overflows is cut at the bottom; single-line text ends with an ellipsis
        // instead.
        text.overflowMode = wrap ? TMPro.TextOverflowModes.Truncate : TMPro.TextOverflowModes.Ellipsis;
        // A text that must fit its height shrinks instead of being cut.
        text.enableAutoSizing = autoHeight;
        text.fontSizeMax = size * 1.1f;
        // Auto-sizing never goes below 8, whatever size was requested.
        text.fontSizeMin = 8;
        go.SetActive(true);
        return text;
    }

    /// <summary>
    /// Returns a UiButton bundling the object, its Button and the caption text. The label always
    /// ends up centred, in Off colour, single-line and auto-sized between 8 and fontSize × 1.1.
    /// </summary>
    internal static UiButton Button(UnityEngine.Transform parent, string text, float x, float y,
        float width, float height, UnityEngine.Events.UnityAction onClick, int fontSize = 15)
    {
        var nativeButton = NativeButtonTemplate();
        UnityEngine.GameObject go;
        if (nativeButton != null)
        {
            // Clone the game's already-bound button.
            go = UnityEngine.Object.Instantiate(nativeButton.gameObject, parent, false);
            go.name = "PortalManager_Button";
            go.SetActive(true);
            // UIGamePad components are searched including inactive children, so every copied
            // gamepad binding is removed from the clone.
            foreach (var extra in go.GetComponentsInChildren<UIGamePad>(true))
                UnityEngine.Object.Destroy(extra);
            // Remove controller prompts from the native clone.
            foreach (UnityEngine.Transform child in go.transform)
            {
                // Matching is case-insensitive and checks only direct children of the clone.
                var childName = child.name.ToLowerInvariant();
                if (childName.Contains("hint") || childName.Contains("gamepad") || childName.Contains("key"))
                    UnityEngine.Object.Destroy(child.gameObject);
            }
        }
        else
        {
            // Created at zero offset; Place below gives it the requested position.
            go = Jotunn.Managers.GUIManager.Instance.CreateButton(string.Empty, parent,
                new(0, 1), new(0, 1), UnityEngine.Vector2.zero, width, height);
            // Remove the legacy Text child; a TMP label is used instead.
            var legacyText = go.GetComponentInChildren<UnityEngine.UI.Text>(true);
            // DestroyImmediate removes the legacy child at once rather than at the end of the
            // frame.
            if (legacyText != null) UnityEngine.Object.DestroyImmediate(legacyText.gameObject);
        }
        Place(go, x, y, width, height, parent);

        // Assigning a fresh event drops every listener copied from the template, so only onClick
        // (when non-null) runs.
        var button = go.GetComponent<UnityEngine.UI.Button>();
        // Clear any listeners that were instantiated with the prefab.
        button.onClick = new();
        button.interactable = true;
        if (onClick != null) button.onClick.AddListener(onClick);

        var label = go.GetComponentInChildren<TMPro.TMP_Text>(true);
        // Only the Jotunn path can lack a TMP label; a new one then fills the whole button.
        if (label == null)
        {
            label = Label(go.transform, string.Empty, 0, 0, width, height, fontSize,
                Off, TMPro.TextAlignmentOptions.Center);
        }
        else
        {
            // Stretch the existing label across the button and center it.
            var rect = (UnityEngine.RectTransform)label.transform;
            rect.anchorMin = UnityEngine.Vector2.zero;
            rect.anchorMax = UnityEngine.Vector2.one;
            // Leaves 6 units of horizontal padding on each side of the caption.
            rect.offsetMin = new(6, 0);
            rect.offsetMax = new(-6, 0);
            label.gameObject.SetActive(true);
            label.alignment = TMPro.TextAlignmentOptions.Center;
        }
        label.text = text;
        label.color = Off;
        label.enableAutoSizing = true;
        label.fontSizeMax = fontSize * 1.1f;
        label.fontSizeMin = 8;
        label.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        label.raycastTarget = false;
        return new(go, button, label);
    }

    /// <summary>
    /// Configures the range and then calls onChange on each value change. The clone's old listeners
    /// are discarded first.
    /// </summary>
    internal static UnityEngine.UI.Slider Slider(UnityEngine.Transform parent, float x, float y,
        float width, float height, float min, float max, bool wholeNumbers,
        UnityEngine.Events.UnityAction<float> onChange)
    {
        // The inventory split dialog's slider is the native template; both links are null-checked
        // before use.
        var native = InventoryGui.instance != null && InventoryGui.instance.m_splitDialog != null
            ? InventoryGui.instance.m_splitDialog.m_splitSlider
            : null;
        UnityEngine.UI.Slider slider;
        if (native != null)
        {
            var go = UnityEngine.Object.Instantiate(native.gameObject, parent, false);
            go.name = "PortalManager_Slider";
            go.SetActive(true);
            slider = go.GetComponent<UnityEngine.UI.Slider>();
            slider.onValueChanged = new();
            slider.direction = UnityEngine.UI.Slider.Direction.LeftToRight;
            slider.interactable = true;
        }
        else
        {
            // Built from Unity's default resources, then restyled by Jotunn.
            var go = UnityEngine.UI.DefaultControls.CreateSlider(default);
            go.transform.SetParent(parent, false);
            slider = go.GetComponent<UnityEngine.UI.Slider>();
            Jotunn.Managers.GUIManager.Instance.ApplySliderStyle(slider);
        }
        // Setting the range can clamp the value and raise onValueChanged. onChange is attached
        // only afterwards, so it is not called during setup.
        slider.minValue = min;
        slider.maxValue = max;
        slider.wholeNumbers = wholeNumbers;
        if (onChange != null) slider.onValueChanged.AddListener(onChange);
        Place(slider.gameObject, x, y, width, height, parent);
        return slider;
    }

    internal static void DestroyChildren(UnityEngine.Transform parent)
    {
        // Runs backwards over the children. Destroy is deferred to the end of the frame, so
        // childCount and indices do not change during the loop.
        for (var i = parent.childCount - 1; i >= 0; i--)
            UnityEngine.Object.Destroy(parent.GetChild(i).gameObject);
    }

    private static UnityEngine.UI.Button NativeButtonTemplate()
    {
        // Returns null without an InventoryGui; otherwise it prefers the take-all button and falls
        // back to the craft button.
        var gui = InventoryGui.instance;
        if (gui == null) return null;
        return gui.m_takeAllButton != null ? gui.m_takeAllButton : gui.m_craftButton;
    }

    private static TMPro.TMP_Text NativeLabel()
    {
        // Source of the font and material that Label copies; includes inactive children.
        var native = NativeButtonTemplate();
        return native != null ? native.GetComponentInChildren<TMPro.TMP_Text>(true) : null;
    }
}

/// <summary>
/// Immutable result of ValheimPortalUiKit.Button, letting callers change caption, state or
/// visibility later.
/// </summary>
internal readonly struct UiButton
{
    internal UiButton(UnityEngine.GameObject gameObject, UnityEngine.UI.Button button, TMPro.TMP_Text text)
    {
        GameObject = gameObject;
        Button = button;
        Text = text;
    }

    internal UnityEngine.GameObject GameObject { get; }
    internal UnityEngine.UI.Button Button { get; }
    internal TMPro.TMP_Text Text { get; }
}
