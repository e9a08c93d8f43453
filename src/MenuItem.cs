/*
 * Describes one menu entry. Its label is either fixed text or a delegate read again each time the
 * label is needed. The entry also carries an optional action, an optional factory that builds a
 * submenu, and flags for closing the menu after selection and for host-only use.
 */
using System;
using System.Collections.Generic;

namespace SimpleCommandSet;

internal sealed class MenuItem
{
    private readonly Func<string> _label;

    internal string Title { get; }
    internal Action? OnSelect { get; }
    internal Func<List<MenuItem>?>? Children { get; }
    internal bool CloseOnSelect { get; }
    internal bool HostOnly { get; }

    internal MenuItem(
        string label,
        Action? onSelect = null,
        Func<List<MenuItem>?>? children = null,
        bool closeOnSelect = true,
        bool hostOnly = false)
        : this(() => label, label, onSelect, children, closeOnSelect, hostOnly)
    {
    }

    internal MenuItem(
        Func<string> label,
        Action? onSelect = null,
        Func<List<MenuItem>?>? children = null,
        bool closeOnSelect = true,
        bool hostOnly = false)
        : this(label, string.Empty, onSelect, children, closeOnSelect, hostOnly)
    {
    }

    private MenuItem(
        Func<string> label,
        string title,
        Action? onSelect,
        Func<List<MenuItem>?>? children,
        bool closeOnSelect,
        bool hostOnly)
    {
        _label = label ?? (() => string.Empty);
        Title = string.IsNullOrEmpty(title) ? _label() : title;
        OnSelect = onSelect;
        Children = children;
        CloseOnSelect = closeOnSelect;
        HostOnly = hostOnly;
    }

    /// <summary>
    /// Any exception from the label delegate yields an empty label instead of escaping into menu
    /// drawing.
    /// </summary>
    internal string GetLabel()
    {
        try
        {
            return _label();
        }
        catch
        {
            return string.Empty;
        }
    }
}
