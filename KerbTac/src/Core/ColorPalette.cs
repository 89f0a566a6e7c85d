/*
 * Maps an index or a vessel id string to one of ten fixed colour strings. ForId hashes the id, so
 * the same id always yields the same colour, and Get wraps any index around the table.
 */
using System;

namespace KerbTac.Core
{
    public static class ColorPalette
    {
        private static readonly string[] Colors = new[]
        {
            "#4fc3f7", "#ff8a65", "#81c784", "#ba68c8",
            "#ffd54f", "#e57373", "#4db6ac", "#f06292",
            "#9575cd", "#a1887f"
        };

        public static string Get(int index)
        {
            // Negative indexes fall back to the first colour instead of producing a negative
            // remainder.
            if (index < 0) index = 0;
            return Colors[index % Colors.Length];
        }

        public static string ForId(string vesselId)
        {
            if (string.IsNullOrEmpty(vesselId)) return Colors[0];
            var hash = 0;
            for (var i = 0; i < vesselId.Length; i++)
            {
                hash = unchecked(hash * 31 + vesselId[i]);
            }
            // Widened first: the absolute value of int.MinValue does not fit in an int.
            return Get((int)(Math.Abs((long)hash) % Colors.Length));
        }
    }
}
