/*
 * Builds and drives one clickable row of the command menu: a clear background image that tints
 * when selected, plus a left-aligned TextMeshPro label. Each row stores only its index and reports
 * pointer presses and hovers for that index to the owning CommandMenu, which maps the index to an
 * item. Set repaints the text and highlight.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SimpleCommandSet;

internal sealed class MenuRowView : MonoBehaviour, IPointerDownHandler, IPointerEnterHandler
{
    private CommandMenu? _menu;
    private int _index;
    private Image? _background;
    private TMP_Text? _label;
    private Color _selectedColor;

    internal static MenuRowView Create(
        CommandMenu menu,
        int index,
        Transform parent,
        TMP_FontAsset? font,
        float fontSize,
        Color textColor,
        Color panelColor)
    {
        var rowObject = new GameObject("Row", typeof(RectTransform), typeof(Image));
        rowObject.transform.SetParent(parent, false);

        var row = rowObject.AddComponent<MenuRowView>();
        row._menu = menu;
        row._index = index;
        row._background = rowObject.GetComponent<Image>();
        row._background.color = Color.clear;
        row._background.raycastTarget = true;
        row._background.sprite = CommandMenu.WhiteSprite;
        // The highlight is the panel color scaled to 78% per channel with alpha 0.95. For example,
        // panel (0.5, 0.5, 0.5) gives (0.39, 0.39, 0.39, 0.95).
        row._selectedColor = new Color(
            Mathf.Clamp01(panelColor.r * 0.78f),
            Mathf.Clamp01(panelColor.g * 0.78f),
            Mathf.Clamp01(panelColor.b * 0.78f),
            0.95f);

        var layout = rowObject.AddComponent<LayoutElement>();
        // Row height is 1.3 times the font size and the label is 0.82 times it, so a font size of
        // 20 gives a 26-unit row with 16.4-point text.
        layout.minHeight = fontSize * 1.3f;
        layout.preferredHeight = fontSize * 1.3f;

        var textObject = new GameObject("Label", typeof(RectTransform));
        textObject.transform.SetParent(rowObject.transform, false);
        var label = textObject.AddComponent<TextMeshProUGUI>();
        label.font = font;
        label.fontSize = fontSize * 0.82f;
        label.color = textColor;
        label.alignment = TextAlignmentOptions.MidlineLeft;
        label.verticalAlignment = VerticalAlignmentOptions.Middle;
        label.overflowMode = TextOverflowModes.Ellipsis;
        // The label ignores raycasts, so pointer events reach the row's background image, which
        // has raycastTarget on and the handlers on its object.
        label.raycastTarget = false;

        var rect = (RectTransform)textObject.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // Stretches the label over the whole row, inset 10 units on the left and right.
        rect.offsetMin = new Vector2(10f, 0f);
        rect.offsetMax = new Vector2(-10f, 0f);
        row._label = label;
        return row;
    }

    internal void SetVisible(bool visible)
    {
        // Only calls SetActive when the state actually changes.
        if (gameObject.activeSelf != visible)
        {
            gameObject.SetActive(visible);
        }
    }

    internal void Set(string label, bool selected)
    {
        if (_label != null)
        {
            _label.text = label;
        }

        if (_background != null)
        {
            _background.color = selected ? _selectedColor : Color.clear;
        }
    }

    /// <summary>
    /// Fires on press rather than release and passes only the stored index.
    /// </summary>
    public void OnPointerDown(PointerEventData eventData)
    {
        _menu?.RowClicked(_index);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        _menu?.RowHovered(_index);
    }
}
