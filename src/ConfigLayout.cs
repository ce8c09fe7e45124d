/*
 * Rebuilds the text of a BepInEx config file so that its sections come in a fixed order, and
 * writes it to disk only when the bytes differ from the file already there. Build groups the live
 * entries by section name and writes a header. It then writes the sections listed in SectionOrder,
 * followed by every other section in the dictionary's enumeration order. TryWrite compares that
 * output with the current file, and on any exception it logs a warning and returns false. IsOurs
 * reports whether a given ConfigFile belongs to the plugin's current instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Configuration;

namespace CustomMainMenu;

// Keeps the settings file in the documented section order.
internal static class ConfigLayout
{
    /// <summary>
    /// Section names are matched ordinally, so a name that differs only in letter case is treated
    /// as an unexpected section and written last.
    /// </summary>
    internal static readonly string[] SectionOrder =
    {
        "General",
        "Startup",
        "Main Menu",
        "Loading Screen",
        "Changelog",
        "Discord Panel"
    };

    internal static bool IsOurs(ConfigFile config)
    {
        CustomMainMenuPlugin p = CustomMainMenuPlugin.Instance;
        // When Instance is null, this returns false instead of throwing.
        return p != null && ReferenceEquals(config, p.Config);
    }

    // Only rewrite — and only touch the file — when the canonical text actually differs.
    internal static bool TryWrite(ConfigFile config)
    {
        try
        {
            byte[] canonical = Build(config);
            string path = config.ConfigFilePath;
            // A missing file skips the comparison and falls through to a fresh write.
            if (File.Exists(path) && BytesEqual(File.ReadAllBytes(path), canonical))
            {
                return true;
            }

            string dir = Path.GetDirectoryName(path);
            // A bare file name has an empty directory part, so CreateDirectory is skipped for it.
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllBytes(path, canonical);
            return true;
        }
        catch (Exception ex)
        {
            CustomMainMenuPlugin.LogWarn("Config could not be written in section order: " + ex.Message);
            return false;
        }
    }

    private static byte[] Build(ConfigFile config)
    {
        // Group the live entries by section.
        Dictionary<string, List<ConfigEntryBase>> groups =
            new Dictionary<string, List<ConfigEntryBase>>(StringComparer.Ordinal);
        foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in config)
        {
            if (!groups.TryGetValue(kv.Key.Section, out List<ConfigEntryBase> entries))
            {
                entries = new List<ConfigEntryBase>();
                groups[kv.Key.Section] = entries;
            }

            entries.Add(kv.Value);
        }

        using (MemoryStream stream = new MemoryStream())
        {
            // Passing false leaves out the byte-order mark, so the output starts directly with the
            // header text.
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                // Fixed CRLF endings make the output bytes the same on every platform, which
                // TryWrite's byte comparison depends on.
                writer.NewLine = "\r\n";
                writer.WriteLine($"## Settings file was created by plugin {CustomMainMenuPlugin.PluginName} v{CustomMainMenuPlugin.PluginVersion}");
                writer.WriteLine($"## Plugin GUID: {CustomMainMenuPlugin.PluginGuid}");
                writer.WriteLine();

                HashSet<string> written = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < SectionOrder.Length; i++)
                {
                    string section = SectionOrder[i];
                    if (groups.TryGetValue(section, out List<ConfigEntryBase> entries))
                    {
                        WriteSection(writer, section, entries);
                        // Sections recorded here are skipped by the second pass below.
                        written.Add(section);
                    }
                }

                // Anything unexpected goes last, verbatim.
                foreach (KeyValuePair<string, List<ConfigEntryBase>> kv in groups)
                {
                    if (!written.Contains(kv.Key))
                    {
                        WriteSection(writer, kv.Key, kv.Value);
                    }
                }
            }

            // Disposing the writer flushed and closed the stream, and MemoryStream.ToArray still
            // works after the stream is closed.
            return stream.ToArray();
        }
    }

    private static void WriteSection(StreamWriter writer, string section, List<ConfigEntryBase> entries)
    {
        writer.WriteLine("[" + section + "]");
        writer.WriteLine();
        for (int i = 0; i < entries.Count; i++)
        {
            ConfigEntryBase entry = entries[i];
            entry.WriteDescription(writer);
            // Each entry is written as its description, then a line such as "Enabled = true" for
            // key Enabled with value true, then a blank line.
            writer.WriteLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
            writer.WriteLine();
        }
    }

    private static bool BytesEqual(byte[] a, byte[] b)
    {
        // Arrays of different lengths are unequal without scanning any bytes.
        if (a.Length != b.Length)
        {
            return false;
        }

        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }

        return true;
    }
}
