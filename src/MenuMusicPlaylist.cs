using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CustomMainMenu
{
    internal enum MusicSelectionMode
    {
        Random,
        Shuffle,
        InOrder,
        Fixed
    }

    /// <summary>
    /// The menu music slots: mainmenu.ogg is slot 1 and mainmenuN.ogg slot N, up to 12, found in
    /// the config folder, else in the plug-in's defaults. MusicOrder picks and orders the slots.
    /// </summary>
    internal static class MenuMusicPlaylist
    {
        internal const int MaxSlots = 12;

        private static readonly string[] SlotPaths = new string[MaxSlots + 1];
        private static readonly HashSet<string> BadPaths = new HashSet<string>(StringComparer.Ordinal);
        private static readonly List<int> Order = new List<int>();
        private static readonly List<int> ShuffleBag = new List<int>();
        private static readonly Random Rng = new Random();
        private static int _lastSlot;

        internal static string FileNameForSlot(int slot)
        {
            return slot == 1 ? "mainmenu.ogg" : "mainmenu" + slot + ".ogg";
        }

        internal static void Scan(string assetRoot, string defaultsRoot)
        {
            for (int slot = 1; slot <= MaxSlots; slot++)
            {
                SlotPaths[slot] = FindSlotFile(assetRoot, slot) ?? FindSlotFile(defaultsRoot, slot);
            }
        }

        private static string FindSlotFile(string root, int slot)
        {
            if (string.IsNullOrEmpty(root))
            {
                return null;
            }

            string path = Path.Combine(root, FileNameForSlot(slot));
            return File.Exists(path) ? path : null;
        }

        /// <summary>"3,1,2": these slots in this order. Empty: every slot, lowest first. Anything that is not a slot number is skipped.</summary>
        internal static void SetOrder(string order)
        {
            Order.Clear();
            ShuffleBag.Clear();
            foreach (string part in (order ?? string.Empty).Split(','))
            {
                if (int.TryParse(part.Trim(), out int slot) && slot >= 1 && slot <= MaxSlots && !Order.Contains(slot))
                {
                    Order.Add(slot);
                }
            }
        }

        private static List<int> Candidates()
        {
            return Order.Count > 0 ? Order : Enumerable.Range(1, MaxSlots).ToList();
        }

        private static bool IsUsable(int slot)
        {
            return SlotPaths[slot] != null && !BadPaths.Contains(SlotPaths[slot]);
        }

        internal static bool HasUsableSlot => Candidates().Any(IsUsable);

        /// <summary>The next slot to play in this mode, or 0 when none is usable.</summary>
        internal static int PickSlot(MusicSelectionMode mode, int fixedSlot)
        {
            List<int> candidates = Candidates();
            List<int> usable = candidates.Where(IsUsable).ToList();
            if (usable.Count == 0)
            {
                return 0;
            }

            switch (mode)
            {
                case MusicSelectionMode.Random:
                    return usable[Rng.Next(usable.Count)];
                case MusicSelectionMode.Fixed:
                    return usable.Contains(fixedSlot) ? fixedSlot : 0;
                case MusicSelectionMode.InOrder:
                    int start = candidates.IndexOf(_lastSlot);
                    for (int step = 1; step <= candidates.Count; step++)
                    {
                        int slot = candidates[(start + step) % candidates.Count];
                        if (IsUsable(slot))
                        {
                            return slot;
                        }
                    }

                    return 0;
                default:
                    ShuffleBag.RemoveAll(slot => !usable.Contains(slot));
                    if (ShuffleBag.Count == 0)
                    {
                        ShuffleBag.AddRange(usable.OrderBy(_ => Rng.Next()));
                        if (ShuffleBag.Count > 1 && ShuffleBag[0] == _lastSlot)
                        {
                            ShuffleBag.Reverse();
                        }
                    }

                    int next = ShuffleBag[0];
                    ShuffleBag.RemoveAt(0);
                    return next;
            }
        }

        internal static string GetPath(int slot)
        {
            return slot >= 1 && slot <= MaxSlots ? SlotPaths[slot] : null;
        }

        /// <summary>The slot's file failed to load: it is left out for the rest of the game.</summary>
        internal static void MarkBad(int slot)
        {
            string path = GetPath(slot);
            if (path != null)
            {
                BadPaths.Add(path);
            }
        }

        internal static void RememberSlot(int slot)
        {
            _lastSlot = slot;
        }

        internal static string DescribeSlots()
        {
            List<string> found = new List<string>();
            for (int slot = 1; slot <= MaxSlots; slot++)
            {
                if (SlotPaths[slot] != null)
                {
                    found.Add(slot + "=" + SlotPaths[slot] + (IsUsable(slot) ? string.Empty : " (skipped)"));
                }
            }

            return found.Count > 0 ? string.Join(", ", found) : "none";
        }
    }
}
