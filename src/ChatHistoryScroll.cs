/*
 * Scrolls the chat log by moving its viewport's anchored y position away from a recorded base by a
 * clamped offset. Init must run first: it reads the viewport by reflection, takes the viewport's
 * parent as the clipping area and stores the starting y. Each frame, Update ignores the wheel
 * while the command menu is open and zeroes the offset when chat starts blocking input. Otherwise
 * it turns wheel movement into fixed steps, which GetMaxScroll bounds and Apply writes back.
 */
using System;
using HarmonyLib;
using PeakTextChat;
using UnityEngine;
using UnityEngine.UI;

namespace SimpleCommandSet
{
    // 简单指令集: 让聊天记录区支持实用鼠标滚轮滚动.
    // 只在聊天打开或鼠标悬停于聊天记录区时响应滚轮.
    internal sealed class ChatHistoryScroll : MonoBehaviour
    {
        private TextChatDisplay _display;
        private RectTransform _viewport;
        private RectTransform _clip;
        private VerticalLayoutGroup _layout;
        private float _baseY;
        /// <summary>
        /// Distance the viewport sits below _baseY, kept between 0 and GetMaxScroll().
        /// </summary>
        private float _offset;
        /// <summary>
        /// Last frame's blocking state, so the reset fires only on the false-to-true edge.
        /// </summary>
        private bool _wasBlocking;

        internal void Init(TextChatDisplay display)
        {
            _display = display;
            try
            {
                _viewport = (RectTransform)AccessTools
                    .Field(typeof(TextChatDisplay), "chatLogViewportTransform").GetValue(display);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("简单指令集读取聊天记录视口失败: " + ex);
                return;
            }
            // If the viewport is missing, _clip stays null and Update does nothing.
            if (_viewport == null) return;

            _clip = _viewport.parent as RectTransform;
            _layout = _viewport.GetComponent<VerticalLayoutGroup>();
            _baseY = _viewport.anchoredPosition.y;
        }

        private void Update()
        {
            if (_display == null || _viewport == null || _clip == null) return;

            // 指令菜单打开时, 滚轮归菜单处理.
            CommandMenu menu = _display.GetComponent<CommandMenu>();
            if (menu != null && menu.IsOpen) return;

            // 刚进入显示时清除残留偏移.
            if (_display.isBlockingInput && !_wasBlocking)
            {
                _offset = 0f;
                Apply();
            }
            _wasBlocking = _display.isBlockingInput;

            float wheel = Input.mouseScrollDelta.y;
            // Below this threshold the wheel counts as idle, so nothing is scrolled or consumed.
            if (Mathf.Abs(wheel) < 0.01f) return;

            // 悬停样式: 鼠标不在聊天记录区域时不吞滚轮,
            // 不影响游戏里其他滚轮用途.
            if (!_display.isBlockingInput && !PointerOverChat()) return;

            // Example: spacing 8 gives a step of max(24, 32) = 32; spacing -10 gives 24; with no
            // layout the step is 32.
            float step = _layout != null ? Mathf.Max(24f, _layout.spacing + 24f) : 32f;
            float maxOffset = GetMaxScroll();
            // Wheel up adds a step and wheel down subtracts one.
            _offset = Mathf.Clamp(_offset + (wheel > 0f ? step : -step), 0f, maxOffset);
            Apply();
        }

        private bool PointerOverChat()
        {
            if (_clip == null) return false;
            Canvas canvas = _clip.GetComponentInParent<Canvas>();
            Camera cam = canvas != null ? canvas.worldCamera : null;
            if (cam == null) cam = Camera.main;
            return RectTransformUtility.RectangleContainsScreenPoint(
                _clip, Input.mousePosition, cam);
        }

        // 消息列表总高度 - 可视区高度 = 最大偏移.
        private float GetMaxScroll()
        {
            // With no messages there is nothing to scroll, so the offset clamps to 0.
            if (_viewport.childCount == 0) return 0f;
            float total = 0f;
            RectOffset pad = _layout != null ? _layout.padding : null;
            float spacing = _layout != null ? _layout.spacing : 0f;
            if (pad != null) total += pad.top + pad.bottom;
            int n = 0;
            for (int i = 0; i < _viewport.childCount; i++)
            {
                RectTransform child = _viewport.GetChild(i) as RectTransform;
                if (child == null) continue;
                total += child.rect.height;
                n++;
            }
            // Example: padding 5+5, three children 20 high, spacing 4: total 10+60+8 = 78; a
            // 50-high clip gives 28.
            if (n > 1) total += spacing * (n - 1);
            float visible = _clip.rect.height;
            return Mathf.Max(0f, total - visible);
        }

        private void Apply()
        {
            if (_viewport == null) return;
            // Re-clamped because the content height may have shrunk since the offset was set.
            _offset = Mathf.Clamp(_offset, 0f, GetMaxScroll());
            Vector2 p = _viewport.anchoredPosition;
            _viewport.anchoredPosition = new Vector2(p.x, _baseY - _offset);
        }
    }
}
