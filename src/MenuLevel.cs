/*
 * Holds one menu screen's title and items, with a null item list stored as empty, plus its
 * selection and scroll position.
 */
using System.Collections.Generic;

namespace SimpleCommandSet;

internal sealed class MenuLevel
{
    internal string Title;
    internal List<MenuItem> Items;
    internal int Selected;
    internal int Scroll;

    internal MenuLevel(string title, List<MenuItem> items)
    {
        Title = title;
        Items = items ?? [];
    }
}
