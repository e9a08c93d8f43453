// Stand-in for TextMesh Pro (TMPro): text components that hold their text and settings, and an
// input field that, while focused, takes each frame's typed characters through onValidateInput,
// then raises onValueChanged, deletes on Backspace, and raises onEndEdit when deactivated.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro;

public sealed class TMP_FontAsset : UnityEngine.Object
{
}

public static class TMP_Settings
{
    public static TMP_FontAsset defaultFontAsset { get; } = new() { name = "Default" };
}

public enum FontStyles { Normal = 0, Bold = 1 }
public enum TextAlignmentOptions { Left, MidlineLeft }
public enum VerticalAlignmentOptions { Top, Middle }
public enum TextOverflowModes { Overflow, Ellipsis }

public class TMP_Text : Graphic
{
    public string text { get; set; } = "";
    public TMP_FontAsset? font { get; set; }
    public float fontSize { get; set; }
    public FontStyles fontStyle { get; set; }
    public TextAlignmentOptions alignment { get; set; }
    public VerticalAlignmentOptions verticalAlignment { get; set; }
    public TextOverflowModes overflowMode { get; set; }
}

public sealed class TextMeshProUGUI : TMP_Text
{
}

public sealed class TMP_InputField : MonoBehaviour
{
    public delegate char OnValidateInput(string text, int charIndex, char addedChar);

    private bool _activateNext;
    public TMP_Text? textComponent;
    public OnValidateInput? onValidateInput;
    public readonly UnityEvent<string> onValueChanged = new();
    public readonly UnityEvent<string> onEndEdit = new();
    /// <summary>
    /// Unlike TextMesh Pro, where text can be assigned from outside and doing so raises
    /// onValueChanged, this stub lets only SetTextWithoutNotify and typed input change it.
    /// </summary>
    public string text { get; private set; } = "";
    public int caretPosition { get; set; }
    public bool readOnly { get; set; }
    public bool isFocused { get; private set; }

    public void SetTextWithoutNotify(string value)
    {
        text = value;
        caretPosition = Math.Min(caretPosition, text.Length);
    }

    /// <summary>Focus arrives on the next frame, as in the engine.</summary>
    public void ActivateInputField() => _activateNext = !isFocused;

    /// <summary>
    /// clearSelection is ignored; the stub keeps no selection.
    /// </summary>
    public void DeactivateInputField(bool clearSelection = false)
    {
        _activateNext = false;
        if (isFocused)
        {
            isFocused = false;
            onEndEdit.Invoke(text);
        }
    }

    private void Update()
    {
        if (_activateNext)
        {
            _activateNext = false;
            isFocused = true;
            caretPosition = text.Length;
            return;
        }
        if (!isFocused || readOnly)
        {
            return;
        }
        if (Input.GetKeyDown(KeyCode.Backspace) && caretPosition > 0)
        {
            text = text.Remove(--caretPosition, 1);
            onValueChanged.Invoke(text);
        }
        foreach (var typed in Input.inputString)
        {
            var c = onValidateInput is null ? typed : onValidateInput(text, caretPosition, typed);
            if (c == '\0')
            {
                continue;
            }
            text = text.Insert(caretPosition++, c.ToString());
            onValueChanged.Invoke(text);
        }
    }
}
