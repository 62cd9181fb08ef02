/*
 * Loads launcher settings from an INI-style file and turns them into patch URLs, and also holds a
 * small INI reader and writer plus data shapes for patch manifests, patch notes and comparison
 * results. LauncherSettings.Load parses the file with IniFile.Load, reads two keys from one
 * section, and keeps the built-in defaults for anything missing. The URL properties are computed
 * on every access from PatchBase and BuildType, so they always reflect the current values.
 * PatchSizeFormatter turns a byte count into a scaled text for PatchComparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;
using static LauncherV2.ba.bp;

namespace LauncherV2
{
    public sealed class LauncherSettings
    {
        public string PatchBase { get; private set; } = aA();

        public string BuildType { get; private set; } = Y();

        /// <summary>
        /// NormalizeBase removes a trailing L()+build-type suffix from the base, so appending
        /// BuildType here does not repeat the build type when the configured base already contains
        /// it.
        /// </summary>
        public string PatchBuildBase => NormalizeBase(PatchBase) + BuildType + L();

        public string ManifestUrl => PatchBuildBase + W();

        public string PatchNotesUrl => PatchBuildBase + e();

        /// <summary>
        /// Returns the defaults when the file is absent, and passes each current value as the
        /// default to Read, so a missing key also keeps its default.
        /// </summary>
        public static LauncherSettings Load(string path)
        {
            LauncherSettings settings = new();

            if (!File.Exists(path))
            {
                return settings;
            }

            IniFile ini = IniFile.Load(path);

            settings.PatchBase = ini.Read(w(), X(), settings.PatchBase);
            settings.BuildType = NormalizeBuildType(
                ini.Read(w(), x(), settings.BuildType));

            return settings;
        }

        /// <summary>
        /// Matches case-insensitively against the three known build types and returns the list's
        /// own spelling. A value that differs from y() only in case returns y() exactly, and an
        /// unknown or empty value falls back to Y().
        /// </summary>
        private static string NormalizeBuildType(string value)
        {
            string[] buildTypes =
            {
                Y(),
                y(),
                Z()
            };

            foreach (string buildType in buildTypes)
            {
                if (string.Equals(value, buildType, StringComparison.OrdinalIgnoreCase))
                {
                    return buildType;
                }
            }

            return Y();
        }

        private static string NormalizeBase(string value)
        {
            // A blank base returns z(), so PatchBuildBase then becomes z()+BuildType+L().
            if (string.IsNullOrWhiteSpace(value))
            {
                return z();
            }

            // Backslashes become forward slashes before the suffix checks, so both separators are
            // handled the same way.
            string normalized = value.Trim().Replace('\\', '/');
            string[] buildTypes =
            {
                Y(),
                y(),
                Z()
            };

            // Each check runs against the string that earlier passes may already have shortened,
            // in the order Y(), y(), Z().
            foreach (string buildType in buildTypes)
            {
                string suffix = L() + buildType;

                if (normalized.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    normalized = normalized[..^suffix.Length];
                }
            }

            // This check is ordinal, while the suffix checks above ignore case.
            if (!normalized.EndsWith(L(), StringComparison.Ordinal))
            {
                normalized += L();
            }

            return normalized;
        }
    }
    public sealed class IniFile
    {
        /// <summary>
        /// Section names and, below, key names are looked up case-insensitively.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _sections =
            new(StringComparer.OrdinalIgnoreCase);

        public static IniFile Load(string path)
        {
            IniFile ini = new();
            // Keys that appear before any header are stored under the section named z().
            string currentSection = z();

            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();

                // Only whole-line comments are skipped, so a ';' after a value stays part of that
                // value.
                if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#'))
                {
                    continue;
                }

                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    // A repeated header reuses the same section dictionary, so its keys merge with
                    // the earlier ones.
                    currentSection = line[1..^1].Trim();
                    continue;
                }

                int separator = line.IndexOf('=');

                // Skips lines with no '=' (index -1) or an empty key (index 0), such as "=x".
                if (separator <= 0)
                {
                    continue;
                }

                // Splits at the first '=', so "a=b=c" gives key "a" and value "b=c".
                string key = line[..separator].Trim();
                string value = line[(separator + 1)..].Trim();

                if (!ini._sections.TryGetValue(currentSection, out Dictionary<string, string>? section))
                {
                    section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    ini._sections[currentSection] = section;
                }

                // A duplicate key overwrites the earlier value, so the last one wins.
                section[key] = value;
            }

            return ini;
        }

        /// <summary>
        /// A key that is present but empty returns the empty string, not the default.
        /// </summary>
        public string Read(string section, string key, string defaultValue)
        {
            if (!_sections.TryGetValue(section, out Dictionary<string, string>? values))
            {
                return defaultValue;
            }

            return values.TryGetValue(key, out string? value)
                ? value
                : defaultValue;
        }

        public int ReadInt32(string section, string key, int defaultValue)
        {
            // The default is formatted and parsed back when the key is missing, and an unparsable
            // value also yields the default.
            string raw = Read(section, key, defaultValue.ToString());

            return int.TryParse(raw, out int value)
                ? value
                : defaultValue;
        }

        public bool ReadBoolean(string section, string key, bool defaultValue)
        {
            // bool.TryParse accepts only "true" or "false" in any case, so a value like "1" or
            // "yes" yields the default.
            string raw = Read(section, key, defaultValue.ToString());

            return bool.TryParse(raw, out bool value)
                ? value
                : defaultValue;
        }

        public void Write(string section, string key, object value)
        {
            if (!_sections.TryGetValue(section, out Dictionary<string, string>? values))
            {
                values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _sections[section] = values;
            }

            // Formats with the invariant culture, so numbers are written the same way on every
            // machine.
            values[key] = Convert.ToString(value, 
                System.Globalization.CultureInfo.InvariantCulture) ?? z();
        }

        /// <summary>
        /// Overwrites the whole file, writing only the stored pairs, so comments read by Load are
        /// lost. A section with a blank name is written without a header, and a blank line follows
        /// each section.
        /// </summary>
        public void Save(string path)
        {
            using StreamWriter writer = new(path, append: false);

            foreach (KeyValuePair<string, Dictionary<string, string>> section in _sections)
            {
                if (!string.IsNullOrWhiteSpace(section.Key))
                {
                    writer.WriteLine(B() + section.Key + aa());
                }

                foreach (KeyValuePair<string, string> pair in section.Value)
                {
                    writer.WriteLine(pair.Key + aB() + pair.Value);
                }

                writer.WriteLine();
            }
        }
    }
    public sealed class PatchManifest
    {
        public int FormatVersion { get; set; }
        public DateTime CreatedUtc { get; set; }
        public string BuildType { get; set; } = Y();
        public string ReleaseVersion { get; set; } = z();
        public string PublicBaseUrl { get; set; } = z();
        public List<PatchFileEntry> Files { get; set; } = new();
    }

    public sealed class PatchFileEntry
    {
        public string Path { get; set; } = z();
        public long Size { get; set; }
        public string Sha256 { get; set; } = z();
        public DateTime LastWriteUtc { get; set; }
    }

    public sealed class PatchNotesDocument
    {
        /// <summary>
        /// Builds a new instance on each access, so changing the returned object does not change
        /// later defaults.
        /// </summary>
        public static PatchNotesDocument Default => new()
        {
            Title = A(),
            Items =
            {
                new PatchNoteItem
                {
                    Heading = ab(),
                    Body = aC()
                }
            }
        };

        /// <summary>
        /// These JSON names map the lowercase keys "title", "items", "heading" and "body" for
        /// System.Text.Json.
        /// </summary>
        [JsonPropertyName("title")]
        public string Title { get; set; } = z();

        [JsonPropertyName("items")]
        public List<PatchNoteItem> Items { get; set; } = new();
    }


    public sealed class PatchNoteItem
    {
        [JsonPropertyName("heading")]
        public string Heading { get; set; } = z();

        [JsonPropertyName("body")]
        public string Body { get; set; } = z();
    }

    public sealed class PatchComparison
    {
        public int TotalFiles { get; set; }
        public int MissingFiles { get; set; }
        public int ChangedFiles { get; set; }
        public int SameFiles { get; set; }
        public long DownloadBytes { get; set; }

        public List<PatchFileEntry> FilesToDownload { get; } = new();

        /// <summary>
        /// Only missing and changed counts decide this; TotalFiles and SameFiles do not.
        /// </summary>
        public bool NeedsPatch => MissingFiles > 0 || ChangedFiles > 0;

        public string DownloadSizeText => PatchSizeFormatter.Format(DownloadBytes);
    }

    public static class PatchSizeFormatter
    {
        public static string Format(long bytes)
        {
            // Zero or negative sizes return ac() and skip the scaling below.
            if (bytes <= 0)
            {
                return ac();
            }

            string[] units = { aD(), ad(), aE(), ae() };
            double value = bytes;
            int unitIndex = 0;

            // Divides by 1024 until the value is below 1024 or the last unit is reached. For
            // example, 1536 becomes 1.5 with units[1], while very large sizes stay in units[3]
            // even when the value is 1024 or more.
            while (value >= 1024 && unitIndex < units.Length - 1)
            {
                value /= 1024;
                unitIndex++;
            }

            return value.ToString(aF()) + af() + units[unitIndex];
        }
    }
}
