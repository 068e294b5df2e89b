using System.Collections.Generic;

namespace ZendeRio
{
    // Moving a channel one place in an ordered list. Kept away from the form so it can be
    // checked with no window.
    public static class Reorder
    {
        // Takes the item at `from` and puts it so it ends up at `to`.
        // Leaves the list untouched when `from` is out of range, `to` is negative, or they are
        // the same. A `to` past the end moves the item to the end.
        public static void Bump<T>(IList<T> list, int from, int to)
        {
            if (list == null || from < 0 || from >= list.Count || to < 0 || from == to) return;
            T item = list[from];
            list.RemoveAt(from);
            // The list is one shorter after the removal, and this clamp is what sends a far `to`
            // to the end. For example, [a,b,c] moved from 0 to 9 gives [b,c,a].
            if (to > list.Count) to = list.Count;
            list.Insert(to, item);
        }
    }
}
