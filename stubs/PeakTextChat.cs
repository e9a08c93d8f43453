// Stand-in for the text-chat plug-in this one depends on (PeakTextChat): a chat display that
// builds its input field and chat log in Start, opens on Return and sends the typed line on the
// next Return, and shows each message as a line in its log; the manager posts a message to the
// room, which here is every display.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakTextChat;

public sealed class TextChatDisplay : MonoBehaviour
{
    private TMP_InputField inputField = null!;
    private RectTransform baseTransform = null!;
    private float fontSize = 20f;
    private Color offWhite = new(0.93f, 0.91f, 0.86f);
    private RectTransform chatLogViewportTransform = null!;
    // Read by name by the plug-in; this display always draws with the UI, never IMGUI.
#pragma warning disable CS0169
    private bool usingIMGUI;
#pragma warning restore CS0169
    public bool isBlockingInput;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        baseTransform = Child("Base", transform, new Rect(0f, 0f, 400f, 300f));
        // The log shows five lines; the viewport below it holds them all and is moved to scroll.
        var log = Child("ChatLog", baseTransform, new Rect(0f, 0f, 400f, 5 * fontSize));
        log.position = new Vector3(10f, 60f, 0f);
        chatLogViewportTransform = Child("Viewport", log, new Rect(0f, 0f, 400f, 0f));
        chatLogViewportTransform.gameObject.AddComponent<VerticalLayoutGroup>();
        var input = Child("Input", baseTransform, new Rect(0f, 0f, 400f, fontSize));
        inputField = input.gameObject.AddComponent<TMP_InputField>();
        inputField.textComponent = Child("Text", input, new Rect(0f, 0f, 400f, fontSize)).gameObject.AddComponent<TextMeshProUGUI>();
        inputField.textComponent.font = TMP_Settings.defaultFontAsset;
        inputField.textComponent.color = new Color(1f, 1f, 1f);
    }

    private static RectTransform Child(string name, Transform parent, Rect rect)
    {
        var rectTransform = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rectTransform.SetParent(parent, false);
        rectTransform.rect = rect;
        return rectTransform;
    }

    private void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Return))
        {
            return;
        }
        if (!isBlockingInput)
        {
            isBlockingInput = true;
            inputField.ActivateInputField();
            return;
        }
        var text = inputField.text.Trim();
        inputField.SetTextWithoutNotify(string.Empty);
        isBlockingInput = false;
        inputField.DeactivateInputField(false);
        if (text.Length > 0)
        {
            TextChatManager.instance?.SendChatMessage(text);
        }
    }

    public void AddMessage(string message)
    {
        var line = Child("Message", chatLogViewportTransform, new Rect(0f, 0f, 400f, fontSize));
        line.gameObject.AddComponent<TextMeshProUGUI>().text = message;
    }
}

public sealed class TextChatManager : MonoBehaviour
{
    public static TextChatManager? instance;
    /// <summary>Every message posted to the room, for the host to print.</summary>
    public static readonly List<string> Sent = new();

    private void Awake() => instance = this;

    public void SendChatMessage(string message)
    {
        Sent.Add(message);
        foreach (var display in FindObjectsByType<TextChatDisplay>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            display.AddMessage(message);
        }
    }
}
