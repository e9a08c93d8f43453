/*
 * Adds a keyboard- and mouse-driven command menu on top of the PeakTextChat chat box. Init hooks
 * the chat input field so that typing the configured trigger word opens a panel drawn above the
 * chat; while the panel is open, typed text is suppressed and Update reads Tab, Escape, Backspace,
 * the arrow keys and the scroll wheel. Menus form a stack of MenuLevel objects whose items are
 * built when a submenu is entered, so player lists match the room at that moment. Items either
 * send Photon RPCs (warp, revive, die, helicopter trigger) or flip flags in HelicopterPatches and
 * FlightService, and results appear as local chat lines through Notify. A static instance lets
 * other code reach Notify and Broadcast.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Peak;
using TMPro;
using PeakTextChat;
using Zorro.Core;

namespace SimpleCommandSet;
internal sealed class CommandMenu : MonoBehaviour
{
    /// <summary>
    /// Number of row views BuildPanel creates, and so the height of the scroll window Refresh
    /// slides over a level's items.
    /// </summary>
    private const int MaxVisibleRows = 7;
    private static Sprite _whiteSprite;
    /// <summary>
    /// Resolved once when the type loads; it stays null if Character has no WarpPlayer method, and
    /// WarpSelf checks for that before invoking it.
    /// </summary>
    private static readonly MethodInfo WarpPlayerMethod = AccessTools.Method(typeof(Character), "WarpPlayer");
    internal static CommandMenu Instance => _instance;

    private TextChatDisplay _display;
    private TMP_InputField _input;
    private RectTransform _baseRect;
    private float _fontSize;
    private Color _panelColor;
    private Color _textColor;
    private Color _selectedColor;
    private TMP_FontAsset _font;
    private GameObject _panel;
    private RectTransform _panelRect;
    private TMP_Text _titleText;
    private TMP_Text _footerText;
    private readonly List<MenuRowView> _rows = new List<MenuRowView>();
    /// <summary>
    /// Navigation stack: index 0 is the root level and the last entry is the one drawn, so entering
    /// a submenu pushes and GoBack pops.
    /// </summary>
    private readonly List<MenuLevel> _levels = new List<MenuLevel>();
    private bool _open;
    /// <summary>
    /// Set only while CloseMenu runs, so an end-edit event raised by deactivating the input field
    /// does not start a second close.
    /// </summary>
    private bool _closing;
    private static CommandMenu _instance;
    /// <summary>
    /// Static, so the startup hint is shown by the first instance that initialises and never again,
    /// even if the chat display is rebuilt.
    /// </summary>
    private static bool _startupShown;

    internal bool IsOpen => _open;

    /// <summary>
    /// Outside a room this is false, so host-only entries are refused before any master-client
    /// check matters.
    /// </summary>
    private static bool IsHost => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;

    internal static Sprite WhiteSprite
    {
        get
        {
            // The sprite is built lazily from Unity's built-in white texture (pivot at the centre,
            // 100 pixels per unit) and shared by the panel and the rows.
            if (_whiteSprite == null)
            {
                Texture2D texture = Texture2D.whiteTexture;
                _whiteSprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            }

            return _whiteSprite;
        }
    }

    internal void Init(TextChatDisplay display)
    {
        _display = display;
        // The chat display keeps these members private, so they are read by name through Harmony
        // reflection; a missing field or a wrong cast throws and ends Init before the panel is
        // built or the instance is registered.
        try
        {
            _input = (TMP_InputField)AccessTools.Field(typeof(TextChatDisplay), "inputField").GetValue(display);
            _baseRect = (RectTransform)AccessTools.Field(typeof(TextChatDisplay), "baseTransform").GetValue(display);
            _fontSize = (float)AccessTools.Field(typeof(TextChatDisplay), "fontSize").GetValue(display);
            _panelColor = (Color)AccessTools.Field(typeof(TextChatDisplay), "offWhite").GetValue(display);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("简单指令集读取 PeakTextChat 字段失败: " + ex);
            return;
        }

        // Without the input field nothing can open the menu, and without the base rect the panel
        // has no parent, so Init stops here as well.
        if (_input == null || _baseRect == null)
        {
            Plugin.Log.LogError("简单指令集找不到聊天输入框或面板父节点。");
            return;
        }

        if (_input.textComponent != null)
        {
            _font = _input.textComponent.font;
            _textColor = _input.textComponent.color;
        }

        if (_font == null)
        {
            _font = TMP_Settings.defaultFontAsset;
        }

        // A fully transparent text colour from the input's text component would make every label
        // invisible, so black is used instead.
        if (_textColor.a <= 0f)
        {
            _textColor = Color.black;
        }

        _selectedColor = new Color(Mathf.Clamp01(_panelColor.r * 0.78f), Mathf.Clamp01(_panelColor.g * 0.78f), Mathf.Clamp01(_panelColor.b * 0.78f), 0.95f);

        BuildPanel();

        // Both listeners are removed again in OnDestroy; the validator below is replaced instead
        // and is not restored there.
        _input.onValueChanged.AddListener(OnInputChanged);
        _input.onEndEdit.AddListener(OnInputEndEdit);
        // The validator already on the field is kept so that, with the menu closed, characters
        // still pass through it unchanged apart from the tab filter.
        TMP_InputField.OnValidateInput previousValidate = _input.onValidateInput;
        _input.onValidateInput = (string text, int index, char c) =>
        {
            // Returning '\0' makes TextMeshPro drop the character, so nothing typed while the menu
            // is open reaches the field; tab is dropped at all times because it activates menu
            // items.
            if (_open)
            {
                return '\0';
            }

            if (c == '\t')
            {
                return '\0';
            }

            return previousValidate is not null ? previousValidate(text, index, c) : c;
        };

        // The instance is registered only after every earlier step has succeeded, so NotifyGlobal
        // and Broadcast do nothing while Init has failed.
        _instance = this;
        if (!_startupShown)
        {
            _startupShown = true;
            StartCoroutine(ShowStartupMessage());
        }
    }

    private void OnDestroy()
    {
        if (_instance == this)
        {
            _instance = null;
        }

        if (_input == null)
        {
            return;
        }

        _input.onValueChanged.RemoveListener(OnInputChanged);
        _input.onEndEdit.RemoveListener(OnInputEndEdit);
    }

    private IEnumerator ShowStartupMessage()
    {
        // Waits one frame before posting the hint, so the message is added after the chat display
        // has finished its current frame.
        yield return null;
        // A blank trigger setting falls back to "111", and surrounding spaces are trimmed,
        // matching the check in OnInputChanged.
        string trigger = string.IsNullOrWhiteSpace(Plugin.Trigger.Value) ? "111" : Plugin.Trigger.Value.Trim();
        Notify("简单指令集已加载。输入 " + trigger + " 打开菜单。");
    }

    internal static void NotifyGlobal(string message)
    {
        _instance?.Notify(message);
    }

    internal static void BroadcastIntercept(string playerName)
    {
        Broadcast("已拦截 " + playerName + " 的直升机召唤。");
    }

    internal static void BroadcastKick(string playerName)
    {
        Broadcast("已踢出 " + playerName + "（拦截 3 次直升机召唤）。");
    }

    private static void Broadcast(string body)
    {
        // When the option is on and a chat manager exists, the text goes to everyone in the room
        // as a chat message; otherwise only the local player sees it through Notify.
        if (Plugin.NotifyIntercept is not null && Plugin.NotifyIntercept.Value)
        {
            TextChatManager manager = TextChatManager.instance;
            if (manager != null)
            {
                manager.SendChatMessage("[简单指令集] " + body);
                return;
            }
        }

        _instance?.Notify(body);
    }

    private void Update()
    {
        if (!_open)
        {
            return;
        }

        // If the chat stops blocking input while the menu is open, for example because it was
        // closed by other code, the menu closes too so the panel does not linger.
        if (_display == null || !_display.isBlockingInput)
        {
            CloseMenu(false);
            return;
        }

        // Checks run in a fixed order and each returns after handling one key, so only one action
        // happens per frame even when several keys go down together.
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            ActivateSelected();
            return;
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            CloseMenu(false);
            return;
        }

        if (Input.GetKeyDown(KeyCode.Backspace))
        {
            GoBack();
            return;
        }

        if (Input.GetKeyDown(KeyCode.UpArrow))
        {
            MoveSelection(-1);
            return;
        }

        if (Input.GetKeyDown(KeyCode.DownArrow))
        {
            MoveSelection(1);
            return;
        }

        float scroll = Input.mouseScrollDelta.y;
        if (Mathf.Abs(scroll) > 0.01f)
        {
            // Scrolling up (positive delta) moves to the previous item and scrolling down to the
            // next, matching the arrow keys.
            MoveSelection(scroll > 0f ? -1 : 1);
        }
    }

    private void OnInputChanged(string text)
    {
        // A second guard besides the validator: any text that still reaches the field while the
        // menu is open, such as pasted text, is cleared without raising another change event.
        if (_open)
        {
            if (_input != null && !string.IsNullOrEmpty(text))
            {
                _input.SetTextWithoutNotify(string.Empty);
                _input.caretPosition = 0;
            }

            return;
        }

        if (_display == null || _input == null)
        {
            return;
        }

        if (!_display.isBlockingInput)
        {
            return;
        }

        string trigger = string.IsNullOrWhiteSpace(Plugin.Trigger.Value) ? "111" : Plugin.Trigger.Value.Trim();
        // The whole field must equal the trigger exactly and case-sensitively; "111" opens the
        // menu, but "1111" or " 111" does not.
        if (!string.Equals(text, trigger, StringComparison.Ordinal))
        {
            return;
        }

        OpenMenu();
    }

    private void OnInputEndEdit(string text)
    {
        if (_open && !_closing)
        {
            CloseMenu(false);
        }
    }

    private void OpenMenu()
    {
        // Re-entry is ignored, and a failed Init leaves the input or display null, which also
        // keeps the menu from opening.
        if (_open || _input == null || _display == null)
        {
            return;
        }

        if (!PhotonNetwork.InRoom)
        {
            // Every action needs a Photon room, so outside one the typed trigger is cleared and
            // the menu never opens.
            ClearInput();
            Notify("当前不在房间中。");
            return;
        }

        _open = true;
        // The trigger word is removed from the field and focus is forced back onto it, so key
        // presses keep arriving while the panel is shown.
        _input.SetTextWithoutNotify(string.Empty);
        _input.caretPosition = 0;
        _display.isBlockingInput = true;
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(_input.gameObject);
        }
        _input.ActivateInputField();

        // Each opening starts from a fresh root level, so earlier submenus, selection and scroll
        // are not remembered.
        _levels.Clear();
        _levels.Add(BuildRootLevel());

        if (_panel != null)
        {
            _panel.SetActive(true);
        }

        Refresh();
    }

    private void CloseMenu(bool keepChatOpen)
    {
        if (!_open)
        {
            return;
        }

        // _open is cleared before the input field is deactivated so that OnInputEndEdit, seeing
        // the menu already closed, does not call CloseMenu again.
        _closing = true;
        _open = false;

        if (_panel != null)
        {
            _panel.SetActive(false);
        }

        if (_input != null)
        {
            _input.readOnly = false;
        }

        // keepChatOpen leaves the chat focused so the player can read a Notify line that was just
        // posted; otherwise the field is deactivated and the chat stops blocking game input.
        if (keepChatOpen && _display != null && _input != null)
        {
            _display.isBlockingInput = true;
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(_input.gameObject);
            }
            _input.ActivateInputField();
            _input.caretPosition = 0;
        }
        else
        {
            if (_input != null)
            {
                _input.DeactivateInputField(false);
            }

            if (_display != null)
            {
                _display.isBlockingInput = false;
            }
        }

        _closing = false;
    }

    private void ClearInput()
    {
        if (_input == null)
        {
            return;
        }

        _input.SetTextWithoutNotify(string.Empty);
        _input.caretPosition = 0;
    }

    private void BuildPanel()
    {
        _panel = new GameObject("SimpleCommandSetMenu", typeof(RectTransform));
        _panelRect = (RectTransform)_panel.transform;
        // Anchored to the bottom edge of the chat's base rect and stretched across it with 5 units
        // trimmed from each side; it sits fontSize*1.75+4 above that edge, e.g. 39 for a font size
        // of 20, so it clears the input line.
        _panelRect.SetParent(_baseRect, false);
        _panelRect.anchorMin = new Vector2(0f, 0f);
        _panelRect.anchorMax = new Vector2(1f, 0f);
        _panelRect.pivot = new Vector2(0.5f, 0f);
        _panelRect.anchoredPosition = new Vector2(0f, _fontSize * 1.75f + 4f);
        _panelRect.sizeDelta = new Vector2(-10f, 0f);

        Image panelImage = _panel.AddComponent<Image>();
        panelImage.color = new Color(_panelColor.r, _panelColor.g, _panelColor.b, 0.96f);
        panelImage.raycastTarget = true;
        panelImage.sprite = WhiteSprite;

        // An overriding canvas with sorting order 125 draws the panel above the chat's other
        // graphics, and the GraphicRaycaster lets rows receive pointer events.
        Canvas canvas = _panel.AddComponent<Canvas>();
        canvas.overrideSorting = true;
        canvas.sortingOrder = 125;
        _panel.AddComponent<GraphicRaycaster>();

        VerticalLayoutGroup layout = _panel.AddComponent<VerticalLayoutGroup>();
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        layout.padding = new RectOffset(6, 6, 6, 6);
        layout.spacing = 2f;

        // Height follows the layout's preferred size: title, seven rows and footer plus 6 padding
        // on each side and 2 between children.
        ContentSizeFitter fitter = _panel.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

        _titleText = CreateText("Title", _fontSize * 0.9f, FontStyles.Bold, _textColor, _fontSize * 1.25f);
        _titleText.text = "简单指令集";
        _titleText.alignment = TextAlignmentOptions.Left;

        // All rows are created once; Refresh only relabels them or hides them, so a longer list
        // scrolls instead of adding rows.
        for (int i = 0; i < MaxVisibleRows; i++)
        {
            _rows.Add(MenuRowView.Create(this, i, _panel.transform, _font, _fontSize, _textColor, _panelColor));
        }

        _footerText = CreateText("Footer", _fontSize * 0.62f, FontStyles.Normal, new Color(_textColor.r, _textColor.g, _textColor.b, 0.7f), _fontSize * 1.05f);
        _footerText.text = "↑↓ 选择    Tab 进入/执行    Esc 关闭    Backspace 返回";

        _panel.SetActive(false);
    }

    private TMP_Text CreateText(string name, float size, FontStyles style, Color color, float height)
    {
        // The parent VerticalLayoutGroup controls the child's size, so the fixed LayoutElement
        // height, not the anchors and offsets, decides each text line's height.
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(_panel.transform, false);
        TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
        text.font = _font;
        text.fontSize = size;
        text.color = color;
        text.fontStyle = style;
        text.alignment = TextAlignmentOptions.Left;
        text.verticalAlignment = VerticalAlignmentOptions.Middle;
        text.overflowMode = TextOverflowModes.Overflow;
        text.raycastTarget = false;

        RectTransform rect = (RectTransform)go.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(8f, 0f);
        rect.offsetMax = new Vector2(-8f, 0f);

        LayoutElement layout = go.AddComponent<LayoutElement>();
        layout.minHeight = height;
        layout.preferredHeight = height;
        return text;
    }

    /// <summary>
    /// Null only when no level has been pushed, which happens before the menu first opens.
    /// </summary>
    private MenuLevel CurrentLevel => _levels.Count == 0 ? null : _levels[_levels.Count - 1];

    private void Refresh()
    {
        MenuLevel level = CurrentLevel;
        if (level is null || _panel == null)
        {
            return;
        }

        int count = level.Items.Count;
        // An empty level hides every row and shows a placeholder footer; it returns early because
        // the scroll arithmetic below would clamp Selected to -1.
        if (count == 0)
        {
            _titleText.text = level.Title;
            foreach (MenuRowView row in _rows)
            {
                row.SetVisible(false);
            }

            _footerText.text = "没有可用选项";
            return;
        }

        // The scroll window moves only as far as needed to keep the selection visible. For
        // example, with 10 items, Selected 8 and Scroll 0, 8 >= 0+7, so Scroll becomes 8-7+1 = 2
        // and items 2 to 8 are shown; the clamp keeps Scroll between 0 and 10-7 = 3.
        level.Selected = Mathf.Clamp(level.Selected, 0, count - 1);
        int visibleCount = Mathf.Min(count, MaxVisibleRows);
        if (level.Selected < level.Scroll)
        {
            level.Scroll = level.Selected;
        }
        if (level.Selected >= level.Scroll + visibleCount)
        {
            level.Scroll = level.Selected - visibleCount + 1;
        }
        level.Scroll = Mathf.Clamp(level.Scroll, 0, Mathf.Max(0, count - visibleCount));

        _titleText.text = level.Title;
        for (int i = 0; i < _rows.Count; i++)
        {
            int itemIndex = level.Scroll + i;
            if (itemIndex < count)
            {
                MenuItem item = level.Items[itemIndex];
                string label = item.GetLabel();
                // "›" marks entries that open a submenu, and the host tag is added only for
                // players who cannot use the entry, so the host sees plain labels.
                if (item.Children is not null)
                {
                    label += "  ›";
                }

                if (item.HostOnly && !IsHost)
                {
                    label += "  [主机]";
                }

                _rows[i].SetVisible(true);
                _rows[i].Set(label, itemIndex == level.Selected);
            }
            else
            {
                _rows[i].SetVisible(false);
            }
        }

        _footerText.text = "↑↓ 选择    Tab 进入/执行    Esc 关闭    Backspace 返回";
    }

    private void MoveSelection(int delta)
    {
        MenuLevel level = CurrentLevel;
        if (level is null || level.Items.Count == 0)
        {
            return;
        }

        int count = level.Items.Count;
        // Selection wraps at both ends: with 5 items, moving up from 0 gives (0-1+5)%5 = 4, and
        // moving down from 4 gives (4+1+5)%5 = 0.
        level.Selected = (level.Selected + delta + count) % count;
        Refresh();
    }

    private void ActivateSelected()
    {
        MenuLevel level = CurrentLevel;
        if (level is null || level.Selected < 0 || level.Selected >= level.Items.Count)
        {
            return;
        }

        MenuItem item = level.Items[level.Selected];
        // The host check runs before a submenu is built, so a non-host cannot even browse a
        // host-only branch; the menu closes with the chat left open for the notice.
        if (item.HostOnly && !IsHost)
        {
            Notify("这是主机指令。");
            CloseMenu(true);
            return;
        }

        if (item.Children is not null)
        {
            // Children are built only now, so a player submenu lists whoever is present at the
            // moment it is entered; an empty result leaves the current level unchanged.
            List<MenuItem> children = item.Children();
            if (children is null || children.Count == 0)
            {
                Notify("没有可用选项。");
                return;
            }

            _levels.Add(new MenuLevel(item.Title, children));
            Refresh();
            return;
        }

        item.OnSelect?.Invoke();

        // The action may already have closed the menu (the close entry, or a failed RequireHost),
        // so _open is checked again before closing or redrawing.
        if (item.CloseOnSelect && _open)
        {
            CloseMenu(true);
            return;
        }

        // When the menu stays open the level is redrawn, and because labels are read again through
        // GetLabel, toggle entries show their new on/off state.
        if (_open)
        {
            Refresh();
        }
    }

    private void GoBack()
    {
        // At the root there is nothing to pop, so Backspace or a back entry closes the whole menu
        // instead.
        if (_levels.Count > 1)
        {
            _levels.RemoveAt(_levels.Count - 1);
            Refresh();
            return;
        }

        CloseMenu(false);
    }

    internal void RowHovered(int row)
    {
        MenuLevel level = CurrentLevel;
        if (!_open || level is null)
        {
            return;
        }

        // The row index is relative to the visible window, so the scroll offset converts it to an
        // item index; hovering the already selected item skips a redraw.
        int itemIndex = level.Scroll + row;
        if (itemIndex < 0 || itemIndex >= level.Items.Count || itemIndex == level.Selected)
        {
            return;
        }

        level.Selected = itemIndex;
        Refresh();
    }

    internal void RowClicked(int row)
    {
        MenuLevel level = CurrentLevel;
        if (!_open || level is null)
        {
            return;
        }

        int itemIndex = level.Scroll + row;
        if (itemIndex < 0 || itemIndex >= level.Items.Count)
        {
            return;
        }

        // A mouse click can take focus away from the chat field, so blocking and input focus are
        // restored before the item runs, keeping keyboard control after a click.
        level.Selected = itemIndex;
        if (_display != null)
        {
            _display.isBlockingInput = true;
        }
        if (EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(_input.gameObject);
        }
        _input.ActivateInputField();
        ActivateSelected();
    }

    private MenuLevel BuildRootLevel()
    {
        // Root entries for the ban, teleport, revive, kill and misc submenus, plus a close action;
        // only the first carries a true final argument, the same argument the player-target
        // entries receive as hostOnly.
        List<MenuItem> items = new List<MenuItem>
        {
            new MenuItem("禁止", null, BuildBanItems, true, true),
            new MenuItem("传送", null, BuildTeleportItems, true, false),
            new MenuItem("复活", null, BuildReviveItems, true, false),
            new MenuItem("杀死", null, BuildKillItems, true, false),
            new MenuItem("杂项", null, BuildMiscItems, true, false),
            new MenuItem("关闭", () =>
            {
                CloseMenu(false);
            }, null, false, false)
        };

        return new MenuLevel("简单指令集", items);
    }

    private List<MenuItem> BuildBanItems()
    {
        return new List<MenuItem>
        {
            new MenuItem(() => "拦截直升机召唤  " + (HelicopterPatches.InterceptSummon ? "[开]" : "[关]"), () =>
            {
                // Flipping the intercept flag also copies it into PeakHandler.summonedHelicopter
                // when a handler exists; with no handler only the flag changes.
                HelicopterPatches.InterceptSummon = !HelicopterPatches.InterceptSummon;
                PeakHandler handler = Singleton<PeakHandler>.Instance;
                if (handler != null)
                {
                    handler.summonedHelicopter = HelicopterPatches.InterceptSummon;
                }

                Notify(HelicopterPatches.InterceptSummon ? "已拦截直升机召唤，并自动拦截结束。" : "已允许直升机召唤和结束。");
            }, null, false, true),
            new MenuItem("召唤直升机", SummonHelicopterDirect, null, true, true),
            new MenuItem("撤走直升机", DismissHelicopter, null, true, true),
            new MenuItem("返回", GoBack, null, false, false)
        };
    }

    private List<MenuItem> BuildTeleportItems()
    {
        return new List<MenuItem>
        {
            new MenuItem("传送到下一个篝火点", TeleportToNextCampfire, null, true, true),
            new MenuItem("把所有人传送到我身边", TeleportAllToMe, null, true, true),
            new MenuItem("把特定玩家传送到我身边", null, () => BuildPlayerTargets(TeleportTargetToMe), true, true),
            new MenuItem("传送到特定玩家身边", null, () => BuildPlayerTargets(TeleportMeToTarget), true, false),
            new MenuItem("返回", GoBack, null, false, false)
        };
    }

    private List<MenuItem> BuildReviveItems()
    {
        return new List<MenuItem>
        {
            new MenuItem("复活自己", ReviveSelf, null, true, false),
            new MenuItem("复活特定玩家", null, () => BuildPlayerTargets(ReviveTarget), true, true),
            new MenuItem("返回", GoBack, null, false, false)
        };
    }

    private List<MenuItem> BuildKillItems()
    {
        return new List<MenuItem>
        {
            new MenuItem("杀死自己", KillSelf, null, true, false),
            new MenuItem("杀死特定玩家", null, () => BuildPlayerTargets(KillTarget), true, true),
            new MenuItem("返回", GoBack, null, false, false)
        };
    }

    private List<MenuItem> BuildMiscItems()
    {
        return new List<MenuItem>
        {
            new MenuItem(() => "飞行  " + (FlightService.IsActive ? "[开]" : "[关]"), () =>
            {
                if (FlightService.Instance == null)
                {
                    Notify("飞行服务不可用。");
                    return;
                }

                // The state before the toggle decides the message: a notice is posted only when
                // turning flight on, success or failure, while turning it off is shown just by the
                // refreshed label.
                bool wasActive = FlightService.IsActive;
                FlightService.ToggleFlight();
                if (!wasActive)
                {
                    if (FlightService.IsActive)
                    {
                        Notify("飞行已开启（无敌）。");
                    }
                    else
                    {
                        Notify("无法开启飞行：角色不可用或已死亡。");
                    }
                }
            }, null, false, false),
            new MenuItem("清除自身所有状态", ClearSelfStatusesAction, null, true, false),
            new MenuItem("返回", GoBack, null, false, false)
        };
    }

    /// <summary>
    /// The result of FlightService.ClearSelfStatuses picks a success or failure notice.
    /// </summary>
    private void ClearSelfStatusesAction()
    {
        if (FlightService.ClearSelfStatuses())
        {
            Notify("已清除自身所有状态。");
        }
        else
        {
            Notify("无法清除自身状态。");
        }
    }

    private List<MenuItem> BuildPlayerTargets(Action<Character> action, bool hostOnly = false)
    {
        List<MenuItem> players = new List<MenuItem>();
        // Lists every other player with character data, ordered by Photon actor number; characters
        // with no owning player sort last through int.MaxValue. The host-only argument is left
        // false here, so host rights are enforced by the parent entry and by RequireHost inside
        // each action.
        foreach (Character target in PlayerHandler.GetAllPlayerCharacters().Where(c => c != null && c.data != null && !c.IsLocal).OrderBy(c => c.photonView != null && c.photonView.Owner is not null ? c.photonView.Owner.ActorNumber : int.MaxValue).ToList())
        {
            string label = PlayerNameFormatter.Format(target) + PlayerNameFormatter.StatusSuffix(target);
            // foreach gives each iteration its own target variable, so every entry's lambda acts
            // on its own player.
            players.Add(new MenuItem(label, () => action(target), null, true, hostOnly));
        }

        // A single placeholder entry keeps the submenu from being empty, so ActivateSelected still
        // pushes it and the player gets a clear message.
        if (players.Count == 0)
        {
            players.Add(new MenuItem("没有其他玩家", () =>
            {
                Notify("没有其他玩家。");
            }, null, false, false));
        }

        players.Add(new MenuItem("返回", GoBack, null, false, false));
        return players;
    }

    private bool TryGetLocal(out Character local, out string reason)
    {
        local = Character.localCharacter;
        if (local == null || local.data == null)
        {
            reason = "本地角色不可用。";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Used inside actions as a second check behind the menu's host-only entries; on refusal the
    /// menu closes with the chat left open so the notice is visible.
    /// </summary>
    private bool RequireHost()
    {
        if (IsHost)
        {
            return true;
        }

        Notify("这是主机指令。");
        CloseMenu(true);
        return false;
    }

    private void TeleportToNextCampfire()
    {
        if (!RequireHost())
        {
            return;
        }

        if (!TryGetLocal(out Character local, out string reason))
        {
            Notify(reason);
            return;
        }

        // The target is chosen in priority order: the void segment's destination, then the flag on
        // the Backcountry and Summit segments, then the nearest unused campfire of the current
        // segment.
        if (local.data.dead)
        {
            Notify("死亡时无法传送。");
            return;
        }

        // 天底区域（Void Biome）：传送到传送门/魂碑。
        if (TryGetNadirDestination(out Vector3 nadir))
        {
            Warp(local, nadir);
            Notify("已传送到天底终点。");
            return;
        }

        // 顶峰区域（第四/第五段共用）：传送到 endgame 旗帜。
        if (MapHandler.CurrentSegmentNumber == Segment.Backcountry || MapHandler.CurrentSegmentNumber == Segment.Summit)
        {
            if (TryGetPeakFlagPosition(out Vector3 peak))
            {
                Warp(local, peak);
                Notify("已传送到顶峰旗帜。");
                return;
            }
        }

        Campfire campfire = FindNextCampfire(local);
        if (campfire != null)
        {
            // Every destination is raised one unit above the target object's position.
            Vector3 position = campfire.transform.position + Vector3.up * 1f;
            Warp(local, position);
            Notify("已传送到下一个篝火点。");
            return;
        }

        Notify("当前区域没有可用的篝火、天底终点或顶峰旗帜。");
    }

    private static Campfire FindNextCampfire(Character local)
    {
        if (!MapHandler.ExistsAndInitialized)
        {
            return null;
        }

        MapHandler.MapSegment segment = MapHandler.CurrentMapSegment;
        if (segment is null)
        {
            return null;
        }

        List<Campfire> candidates = new List<Campfire>();
        HashSet<int> seen = new HashSet<int>();

        // The same campfire can sit under both roots, so instance IDs are collected in a set and
        // each campfire is added once.
        AddCampfires(segment.segmentCampfire, candidates, seen);
        AddCampfires(segment.segmentParent, candidates, seen);

        // "Next" here means the unused, unlit and active campfire nearest to the local character's
        // centre; a null character makes every distance 0, leaving the collection order.
        return candidates
            .Where(c => c != null && c.state == Campfire.FireState.Unused && !c.Lit && c.isActiveAndEnabled && c.gameObject.activeInHierarchy)
            .OrderBy(c => local == null ? 0f : Vector3.Distance(local.Center, c.transform.position))
            .FirstOrDefault();
    }

    private static void AddCampfires(GameObject root, List<Campfire> candidates, HashSet<int> seen)
    {
        if (root == null)
        {
            return;
        }

        // Inactive children are collected too; FindNextCampfire drops them later through its
        // active checks.
        foreach (Campfire campfire in root.GetComponentsInChildren<Campfire>(true))
        {
            if (campfire != null && seen.Add(campfire.GetInstanceID()))
            {
                candidates.Add(campfire);
            }
        }
    }

    // ---- “下一个篝火点”难点区域的备用目标 ----

    private static bool TryGetPeakFlagPosition(out Vector3 position)
    {
        position = default;
        if (!MapHandler.ExistsAndInitialized)
        {
            return false;
        }

        // The segment check repeats the caller's condition, so this method can be called safely
        // from anywhere.
        if (MapHandler.CurrentSegmentNumber != Segment.Summit && MapHandler.CurrentSegmentNumber != Segment.Backcountry)
        {
            return false;
        }

        PeakHandler peakHandler = Singleton<PeakHandler>.Instance;
        if (peakHandler != null)
        {
            // 地图上可能有多个旗帜生成点，取最高的那个。
            Transform best = null;
            float bestHeight = float.MinValue;
            foreach (Peak.EndgameFlareSpawner spawner in peakHandler.GetComponentsInChildren<Peak.EndgameFlareSpawner>(true))
            {
                if (spawner == null || spawner.transform == null)
                {
                    continue;
                }

                Vector3 p = spawner.transform.position;
                if (p.y > bestHeight)
                {
                    bestHeight = p.y;
                    best = spawner.transform;
                }
            }

            if (best != null)
            {
                // Example: spawners at heights 120 and 135 give the one at 135, and the warp goes
                // to y = 136.
                position = best.position + Vector3.up * 1f;
                return true;
            }

            // With no usable spawner the flare box is used; without a PeakHandler at all, the
            // search skips to the mountain progress points.
            if (peakHandler.flareBox != null)
            {
                position = peakHandler.flareBox.transform.position + Vector3.up * 1f;
                return true;
            }
        }

        MountainProgressHandler handler = Singleton<MountainProgressHandler>.Instance;
        MountainProgressHandler.ProgressPoint[] points = handler?.progressPoints;
        if (points is null || points.Length == 0)
        {
            return false;
        }

        // The last progress point with a transform is taken as the destination.
        MountainProgressHandler.ProgressPoint target = points.LastOrDefault(p => p is not null && p.transform != null);
        if (target is null)
        {
            return false;
        }

        position = target.transform.position + Vector3.up * 1f;
        return true;
    }

    private static bool TryGetNadirDestination(out Vector3 position)
    {
        position = default;
        // 只在天底段（Void Biome）才返回目标，避免在其它区域读取 VoidBiome.instance 可能触发的异常。
        if (!MapHandler.ExistsAndInitialized || MapHandler.CurrentSegmentNumber != Segment.Void)
        {
            return false;
        }

        Transform target = null;
        try
        {
            VoidBiome voidBiome = VoidBiome.instance;
            GameObject root = voidBiome != null && voidBiome.segment != null ? voidBiome.segment.segmentParent : null;
            if (root != null)
            {
                // 优先传送到通往“下一个天底区域”的传送门；没有时退而求其次到魂碑。
                target = FindInRoots<PeakGatePortal>(root) ?? FindInRoots<ScoutmasterSoulPillar>(root);
            }
        }
        catch
        {
            target = null;
        }

        // The base camp spawn point is read only if neither a portal nor a soul pillar was found,
        // and a throw while reading it is treated as not found.
        if (target == null)
        {
            try
            {
                target = MapHandler.CurrentBaseCampSpawnPoint;
            }
            catch
            {
                target = null;
            }
        }

        if (target == null)
        {
            return false;
        }

        position = target.position + Vector3.up * 1f;
        return true;
    }

    /// <summary>在区域根节点下查找指定类型的目标，优先处于激活状态的；返回找到的最佳 Transform。</summary>
    private static Transform FindInRoots<T>(GameObject root) where T : Component
    {
        if (root is null)
        {
            return null;
        }

        // The first match of any kind is kept as a fallback, but the first match that is active in
        // the hierarchy wins at once.
        Transform fallback = null;
        foreach (T component in root.GetComponentsInChildren<T>(true))
        {
            if (component is null || component.transform is null)
            {
                continue;
            }

            if (fallback is null)
            {
                fallback = component.transform;
            }

            if (component.gameObject.activeInHierarchy)
            {
                return component.transform;
            }
        }

        return fallback;
    }

    private void TeleportAllToMe()
    {
        if (!RequireHost())
        {
            return;
        }

        if (!TryGetLocal(out Character local, out string reason))
        {
            Notify(reason);
            return;
        }

        if (local.data.dead)
        {
            Notify("死亡时无法传送其他玩家。");
            return;
        }

        // Everyone is sent to the same point one unit above the host's centre, so the players
        // arrive stacked together.
        Vector3 target = local.Center + Vector3.up * 1f;
        int moved = 0;
        foreach (Character player in PlayerHandler.GetAllPlayerCharacters())
        {
            // Dead, fully passed out and already warping characters are skipped and not counted,
            // so the notice reports only players who were actually sent.
            if (player == null || player.data == null || player == local || player.data.dead || player.data.fullyPassedOut || player.warping)
            {
                continue;
            }

            Warp(player, target);
            moved++;
        }

        Notify(moved > 0 ? $"已向 {moved} 名玩家发送传送。" : "没有可传送的玩家。");
    }

    private void TeleportTargetToMe(Character target)
    {
        if (!RequireHost())
        {
            return;
        }

        if (!TryGetLocal(out Character local, out string reason))
        {
            Notify(reason);
            return;
        }

        if (local.data.dead)
        {
            Notify("死亡时无法传送其他玩家。");
            return;
        }

        if (target == null || target.data == null)
        {
            Notify("目标不可用。");
            return;
        }

        if (target.data.dead || target.data.fullyPassedOut)
        {
            Notify("目标已死亡或完全昏迷。");
            return;
        }

        Vector3 pos = local.Center + Vector3.up * 1f;
        Warp(target, pos);
        Notify("已向目标发送传送。");
    }

    private void TeleportMeToTarget(Character target)
    {
        if (!TryGetLocal(out Character local, out string reason))
        {
            Notify(reason);
            return;
        }

        if (local.data.dead)
        {
            Notify("死亡时无法传送。");
            return;
        }

        if (target == null || target.data == null)
        {
            Notify("目标不可用。");
            return;
        }

        if (target.data.dead || target.data.fullyPassedOut)
        {
            Notify("目标已死亡或完全昏迷。");
            return;
        }

        // Unlike the host-only teleports, this moves only the local character, so it goes through
        // WarpSelf rather than Warp.
        WarpSelf(local, target.Center + Vector3.up * 1f);
        Notify("已传送到 " + PlayerNameFormatter.Format(target) + " 身边。");
    }

    private void ReviveSelf()
    {
        if (!TryGetLocal(out Character local, out string reason))
        {
            Notify(reason);
            return;
        }

        // Both dead and fully passed-out characters count as needing a revive.
        if (!local.data.dead && !local.data.fullyPassedOut)
        {
            Notify("你不需要复活。");
            return;
        }

        // A LastLivingPosition of exactly zero is treated as unset, and the character's current
        // centre is used instead.
        Vector3 position = local.LastLivingPosition != Vector3.zero ? local.LastLivingPosition : local.Center;
        // The revive RPC is sent first and the warp second, so the character is alive before being
        // moved to its last living position.
        local.photonView.RPC("ReviveCharacter", RpcTarget.All, new object[] { false });
        WarpSelf(local, position);
        Notify("已复活自己。");
    }

    private void ReviveTarget(Character target)
    {
        if (!RequireHost())
        {
            return;
        }

        if (target == null || target.data == null)
        {
            Notify("目标不可用。");
            return;
        }

        if (!target.data.dead && !target.data.fullyPassedOut)
        {
            Notify("目标不需要复活。");
            return;
        }

        Vector3 position = target.LastLivingPosition != Vector3.zero ? target.LastLivingPosition : target.Center;
        Revive(target, position);
        Notify("已向目标发送复活。");
    }

    private void KillSelf()
    {
        if (!TryGetLocal(out Character local, out string reason))
        {
            Notify(reason);
            return;
        }

        if (local.data.dead)
        {
            Notify("你已经死亡。");
            return;
        }

        Kill(local);
        Notify("已向自己发送死亡。");
    }

    private void KillTarget(Character target)
    {
        if (!RequireHost())
        {
            return;
        }

        if (target == null || target.data == null)
        {
            Notify("目标不可用。");
            return;
        }

        if (target.data.dead)
        {
            Notify("目标已经死亡。");
            return;
        }

        Kill(target);
        Notify("已向目标发送死亡。");
    }

    private static void Warp(Character character, Vector3 position)
    {
        if (character == null || character.photonView == null)
        {
            return;
        }

        // Sent to every client with the target position and the second argument true; Revive uses
        // the same call.
        character.photonView.RPC("WarpPlayerRPC", RpcTarget.All, new object[] { position, true });
    }

    private static void WarpSelf(Character character, Vector3 position)
    {
        if (character == null || character.photonView == null)
        {
            return;
        }

        // 传送自己：主机直接发 WarpPlayerRPC；
        // 非主机使用反射调用 Character.WarpPlayer，保持原版玩家权限逻辑。
        if (PhotonNetwork.IsMasterClient)
        {
            character.photonView.RPC("WarpPlayerRPC", RpcTarget.All, new object[] { position, true });
            return;
        }

        if (WarpPlayerMethod is null)
        {
            Plugin.Log.LogError("简单指令集找不到 Character.WarpPlayer。");
            return;
        }

        WarpPlayerMethod.Invoke(character, new object[] { position, true });
    }

    private static void Revive(Character character, Vector3 position)
    {
        if (character == null || character.photonView == null)
        {
            return;
        }

        // Same order as ReviveSelf, revive before warp, but the warp RPC is sent directly here
        // because the caller has already passed RequireHost.
        character.photonView.RPC("ReviveCharacter", RpcTarget.All, new object[] { false });
        character.photonView.RPC("WarpPlayerRPC", RpcTarget.All, new object[] { position, true });
    }

    private static void Kill(Character character)
    {
        if (character == null || character.photonView == null)
        {
            return;
        }

        character.photonView.RPC("RPCA_Die", RpcTarget.All);
    }

    private void DismissHelicopter()
    {
        if (!RequireHost())
        {
            return;
        }

        PeakHandler handler = Singleton<PeakHandler>.Instance;
        if (handler == null || handler.peakSequence == null)
        {
            Notify("当前没有可撤回的直升机。");
            return;
        }

        // Deactivating the sequence object hides the helicopter now; summonedHelicopter is set
        // true, and the HelicopterPatches.ScheduleHide call with 0.35 follows.
        handler.peakSequence.SetActive(false);
        handler.summonedHelicopter = true;
        HelicopterPatches.ScheduleHide(0.35f);
        Notify("已撤走直升机。");
    }

    private void SummonHelicopterDirect()
    {
        if (!RequireHost())
        {
            return;
        }

        PeakHandler handler = Singleton<PeakHandler>.Instance;
        if (handler == null || handler.peakSequence == null)
        {
            Notify("直升机序列不可用。");
            return;
        }

        // AllowDirectSummon is raised and summonedHelicopter cleared before the trigger runs, so
        // both are already set when the summon code is reached.
        HelicopterPatches.AllowDirectSummon = true;
        handler.summonedHelicopter = false;

        Flare flare = FindFlare();
        PhotonView view = flare != null ? flare.GetComponent<PhotonView>() : null;
        // Triggering through a flare's PhotonView reaches every client; with no networked flare
        // the handler's SummonHelicopter is called on this client.
        if (view != null)
        {
            view.RPC("TriggerHelicopter", RpcTarget.All);
        }
        else
        {
            handler.SummonHelicopter();
        }

        Notify("已召唤直升机。");
    }

    private static Flare FindFlare()
    {
        PeakHandler handler = Singleton<PeakHandler>.Instance;
        if (handler != null)
        {
            // Flares under the PeakHandler are searched first, then every flare in the scene
            // including inactive ones; only a flare with a PhotonView can carry the RPC.
            foreach (Flare flare in handler.GetComponentsInChildren<Flare>(true))
            {
                if (flare != null && flare.GetComponent<PhotonView>() != null)
                {
                    return flare;
                }
            }
        }

        foreach (Flare flare in UnityEngine.Object.FindObjectsByType<Flare>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (flare != null && flare.GetComponent<PhotonView>() != null)
            {
                return flare;
            }
        }

        return null;
    }

    private void Notify(string message)
    {
        try
        {
            // Messages are added to this client's chat display only, with the mod prefix; a
            // failure is logged instead of being thrown into the menu code.
            _display?.AddMessage("[简单指令集] " + message);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("简单指令集输出消息失败: " + ex);
        }
    }
}
