/*
 * Turns a character into a display name for menus and chat notices. It uses the character name, or
 * the Photon owner's nickname when that is blank, then strips rich-text tags and control
 * characters and trims whitespace. Format also cuts the result to five text elements, while
 * FormatForNotification keeps the full name. Both fall back to a fixed unknown-player string, and
 * StatusSuffix supplies a dead or passed-out marker.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace SimpleCommandSet;

internal static class PlayerNameFormatter
{
    private const int MaxTextElements = 5;
    /// <summary>
    /// Removes anything from "&lt;" to the next "&gt;", so "&lt;color=red&gt;Bob&lt;/color&gt;"
    /// becomes "Bob".
    /// </summary>
    private static readonly Regex RichTextTag = new("<[^>]*>", RegexOptions.Compiled);

    internal static string Format(Character? character)
    {
        if (character == null)
        {
            return "未知玩家";
        }

        var raw = character.characterName;
        if (string.IsNullOrWhiteSpace(raw) && character.photonView != null && character.photonView.Owner != null)
        {
            raw = character.photonView.Owner.NickName;
        }

        if (string.IsNullOrWhiteSpace(raw))
        {
            return "未知玩家";
        }

        // 角色名可能包含彩色富文本。先移除标签，再按显示字符数量最多 5 个截断。
        raw = RichTextTag.Replace(raw, string.Empty);
        var withoutTags = new System.Text.StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            if (!char.IsControl(ch))
            {
                withoutTags.Append(ch);
            }
        }

        var clean = withoutTags.ToString().Trim();
        if (clean.Length == 0)
        {
            return "未知玩家";
        }

        // StringInfo counts text elements rather than chars, so a surrogate pair or combining
        // sequence is never split. For example, a seven-element name keeps its first five
        // elements.
        var info = new StringInfo(clean);
        if (info.LengthInTextElements > MaxTextElements)
        {
            clean = info.SubstringByTextElements(0, MaxTextElements);
        }

        return clean.Length == 0 ? "未知玩家" : clean;
    }

    internal static string StatusSuffix(Character? character)
    {
        if (character == null || character.data == null)
        {
            return string.Empty;
        }

        // Death is checked first, so a dead character that is also passed out gets only the death
        // marker.
        if (character.data.dead)
        {
            return "（死亡）";
        }

        if (character.data.fullyPassedOut)
        {
            return "（昏迷）";
        }

        return string.Empty;
    }

    internal static string FormatForNotification(Character? character)
    {
        if (character == null)
        {
            return "未知玩家";
        }

        var raw = character.characterName;
        if (string.IsNullOrWhiteSpace(raw) && character.photonView != null && character.photonView.Owner != null)
        {
            raw = character.photonView.Owner.NickName;
        }

        if (string.IsNullOrWhiteSpace(raw))
        {
            return "未知玩家";
        }

        raw = RichTextTag.Replace(raw, string.Empty);
        var withoutTags = new System.Text.StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            if (!char.IsControl(ch))
            {
                withoutTags.Append(ch);
            }
        }

        var result = withoutTags.ToString().Trim();
        return result.Length == 0 ? "未知玩家" : result;
    }
}
