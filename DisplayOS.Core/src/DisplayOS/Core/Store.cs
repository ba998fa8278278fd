/*
 * Stores the app's data as indented JSON files, plus two plain-text files, in one directory that
 * is created at construction. Every JSON save goes through Write, which serializes to a .tmp file,
 * copies the current file to .bak, then moves .tmp over the main file. Read tries the main file
 * first and then .bak, so a missing or unreadable main file falls back to the previous save. Load
 * methods return an empty list or a new Settings when nothing readable exists. AddLab and
 * AddHistory read the list, insert the newest entry first and trim it to a fixed cap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using DisplayOS.Core.Unlock;
using DisplayOS.Core.Monitors;

namespace DisplayOS.Core
{
    public sealed class DataStore
    {
        /// <summary>
        /// Null properties are left out when writing. This is the only serializer configuration
        /// used here, and it has no custom converters.
        /// </summary>
        public static readonly JsonSerializerOptions Json = new() { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        private readonly string _dir;
        public string ProfilesPath => Path.Combine(_dir, "perfis.json");
        public string SettingsPath => Path.Combine(_dir, "ajustes.json");
        public string HistoryPath => Path.Combine(_dir, "historico-telas.json");
        public string UnlocksPath => Path.Combine(_dir, "destravados.json");
        public string LicensePath => Path.Combine(_dir, "licenca.txt");
        public string LabPath => Path.Combine(_dir, "laboratorio.json");
        public string ClockPath => Path.Combine(_dir, "licenca-relogio.txt");

        public DataStore(string dir)
        {
            _dir = dir;
            Directory.CreateDirectory(dir);
        }

        public List<LabTestResult> LoadLab()
        {
            var list = this.Read<List<LabTestResult>>(LabPath);
            return list ?? new List<LabTestResult>();
        }

        public void AddLab(LabTestResult record)
        {
            var list = this.Read<List<LabTestResult>>(LabPath);
            list ??= new List<LabTestResult>();
            list.Insert(0, record);
            // The list keeps the 500 newest results; with 501 after the insert, the oldest one is
            // dropped.
            if (list.Count > 500) list.RemoveRange(500, list.Count - 500);
            this.Write(LabPath, list);
        }

        public void ClearLab()
        {
            this.Write(LabPath, new List<LabTestResult>());
        }

        public List<UnlockRecord> LoadUnlocks()
        {
            var list = this.Read<List<UnlockRecord>>(UnlocksPath);
            return list ?? new List<UnlockRecord>();
        }

        public void SaveUnlocks(List<UnlockRecord> unlocks)
        {
            this.Write(UnlocksPath, unlocks);
        }

        public long ReadClock()
        {
            try
            {
                long value;
                // A missing file, text that is not a long, and any read error all yield 0.
                if (File.Exists(ClockPath) && long.TryParse(File.ReadAllText(ClockPath).Trim(), out value)) return value;
                return 0L;
            }
            catch { return 0L; }
        }

        public void WriteClock(long value)
        {
            try { File.WriteAllText(ClockPath, value.ToString()); } catch { }
        }

        // ---- Licença ----
        public string ReadLicense()
        {
            try { return File.Exists(LicensePath) ? File.ReadAllText(LicensePath).Trim() : null; }
            catch { return null; }
        }

        public void WriteLicense(string license)
        {
            // Null deletes the file and ignores deletion errors, but a write error for a non-null
            // license propagates.
            if (license == null)
            {
                try { File.Delete(LicensePath); }
                catch { }
            }
            else
                File.WriteAllText(LicensePath, license);
        }

        public List<Profile> LoadProfiles()
        {
            var list = this.Read<List<Profile>>(ProfilesPath);
            return list ?? new List<Profile>();
        }

        public void SaveProfiles(List<Profile> profiles)
        {
            this.Write(ProfilesPath, profiles);
        }

        // ---- Ajustes gerais ----
        public Settings LoadSettings()
        {
            var settings = this.Read<Settings>(SettingsPath);
            return settings ?? new Settings();
        }

        public void SaveSettings(Settings settings)
        {
            this.Write(SettingsPath, settings);
        }

        // ---- Histórico de telas ----
        public List<HistoryEntry> LoadHistory()
        {
            var list = this.Read<List<HistoryEntry>>(HistoryPath);
            return list ?? new List<HistoryEntry>();
        }

        public void AddHistory(HistoryEntry entry)
        {
            var list = this.Read<List<HistoryEntry>>(HistoryPath) ?? new List<HistoryEntry>();
            list.Insert(0, entry);
            // History is capped at the 30 newest entries.
            if (list.Count > 30) list.RemoveRange(30, list.Count - 30);
            this.Write(HistoryPath, list);
        }

        private T Read<T>(string path)
        {
            // A file that deserializes to null, such as the JSON literal null, also falls through
            // to the backup. Only JSON, I/O and access exceptions are caught; others propagate.
            foreach (var f in new[] { path, path + ".bak" })
            {
                try
                {
                    if (!File.Exists(f)) continue;
                    var t = JsonSerializer.Deserialize<T>(File.ReadAllText(f), Json);
                    if (t != null) return t;
                }
                catch (JsonException) { }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // For reference types this is null, which the public Load methods replace with an
            // empty value.
            return default;
        }

        private void Write<T>(string path, T value)
        {
            // Exceptions here are not caught, so a failed save reaches the caller and the existing
            // main file stays in place.
            var tmp = path + ".tmp";
            System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(value, Json));
            if (System.IO.File.Exists(path))
                System.IO.File.Copy(path, path + ".bak", overwrite: true);
            System.IO.File.Move(tmp, path, overwrite: true);
        }
    }
    public sealed class UnlockRecord
    {
        public string MonitorId { get; set; } = "";
        public string Name { get; set; } = "";
        public string GdiName { get; set; } = "";
        public uint TargetId { get; set; }
        public UnlockMethod Method { get; set; }
        public int Hz { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int BeforeHz { get; set; }
        public DisplayTiming Timing { get; set; }
        /// <summary>
        /// New records get the current local time. On load, the value from the JSON replaces it
        /// when the property is present.
        /// </summary>
        public DateTime At { get; set; } = DateTime.Now;
    }
    /// <summary>
    /// Quais monitores estavam ligados ao PC num dado momento e por qual motivo o registro foi feito.
    /// </summary>
    public sealed class HistoryEntry
    {
        public DateTime At { get; set; } = DateTime.Now;
        public string Reason { get; set; } = "";
        public List<MonitorPlacement> Displays { get; set; } = new();
        public bool Confirmed { get; set; }
    }
}
