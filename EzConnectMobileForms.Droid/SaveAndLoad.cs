/*
 * Reads and writes files in two folders under the personal folder, which are created when first
 * needed: Documents holds logs and the append stream, and Settings holds JSON files of pump and
 * level settings. The text, copy, delete, exists and list calls each name a file inside one of the
 * two folders, and IsDocumentsPath picks which one. Each setting is saved as a record that holds
 * its value as invariant text beside the full name of the value's type. Loading finds that type
 * again and parses the text back into it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Xamarin.Forms;

[assembly: Dependency(typeof(EzConnectMobileForms.Droid.SaveAndLoad))]
namespace EzConnectMobileForms.Droid
{
    /// <summary>
    /// Files in two folders under the user's personal folder: the documents folder for log files,
    /// the settings folder for saved settings.
    /// </summary>
    public class SaveAndLoad : ISaveAndLoad
    {
        /// <summary>
        /// Holds one stream at a time: OpenStreamToFile sets it, StreamBytesToFile needs it set,
        /// and CloseStream disposes it and clears it.
        /// </summary>
        FileStream _stream;

        public static string Folder(bool IsDocumentsPath)
        {
            // True picks Documents and false picks Settings, and each call creates the folder if
            // it is missing.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "EzConnect", IsDocumentsPath ? "Documents" : "Settings");
            Directory.CreateDirectory(folder);
            return folder;
        }

        public Task SaveTextAsync(bool IsDocumentsPath, string filename, string text)
        {
            return File.WriteAllTextAsync(Path.Combine(Folder(IsDocumentsPath), filename), text);
        }

        public Task<string> LoadTextAsync(bool IsDocumentsPath, string filename)
        {
            return File.ReadAllTextAsync(Path.Combine(Folder(IsDocumentsPath), filename));
        }

        public void OpenStreamToFile(string filename)
        {
            // Append mode creates the file if it is missing and otherwise adds to its end.
            _stream = new FileStream(Path.Combine(Folder(true), filename), FileMode.Append);
        }

        public void StreamBytesToFile(byte[] data)
        {
            _stream.Write(data, 0, data.Length);
        }

        public void CloseStream()
        {
            _stream?.Dispose();
            _stream = null;
        }

        public ObservableCollection<FileInfo> GetListOfFiles(bool IsDocumentsPath)
        {
            // Files are sorted by full path, so by name within the folder, and each FileInfo is
            // built from the bare file name only.
            return new ObservableCollection<FileInfo>(Directory.GetFiles(Folder(IsDocumentsPath)).OrderBy(f => f).Select(f => new FileInfo(Path.GetFileName(f))));
        }

        public bool CopyFile(bool IsDocumentsPath, string sourceFilename, string destFilename)
        {
            try
            {
                // The copy stays within one folder and will not overwrite, so an existing
                // destination or a missing source throws an IOException and the method returns
                // false.
                File.Copy(Path.Combine(Folder(IsDocumentsPath), sourceFilename), Path.Combine(Folder(IsDocumentsPath), destFilename), false);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public bool DeleteFile(bool IsDocumentsPath, string filename)
        {
            string path = Path.Combine(Folder(IsDocumentsPath), filename);
            if (!File.Exists(path))
            {
                // A missing file gives false and nothing is deleted.
                return false;
            }
            File.Delete(path);
            return true;
        }

        public bool FileExists(bool IsDocumentsPath, string filename)
        {
            return File.Exists(Path.Combine(Folder(IsDocumentsPath), filename));
        }

        public void SerializePumpSettings(PumpSettingsClass settings, string filename)
        {
            Serialize(settings, filename);
        }

        public PumpSettingsClass DeserializePumpSettings(string filename)
        {
            // The settings class is filled from what Deserialize yields, in file order.
            var settings = new PumpSettingsClass();
            settings.AddRange(Deserialize(filename));
            return settings;
        }

        public void SerializeCLevelSettings(CLevelSettingsClass settings, string filename)
        {
            Serialize(settings, filename);
        }

        public CLevelSettingsClass DeserializeCLevelSettings(string filename)
        {
            var settings = new CLevelSettingsClass();
            settings.AddRange(Deserialize(filename));
            return settings;
        }

        /// <summary>One saved setting: the Value as invariant text beside the name of its type.</summary>
        class SavedSetting
        {
            public SettingIdEnum SettingId { get; set; }
            public SettingTypeEnum SettingItemType { get; set; }
            public UnitsOfMeasureEnum Units { get; set; }
            /// <summary>
            /// Full type name of the value, such as System.Double, which is used to rebuild the
            /// value on load.
            /// </summary>
            public string ValueType { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// Each value is stored as invariant text, so 2.5 is saved as "2.5" whatever the phone's
        /// culture, and an enum is saved as its name.
        /// </summary>
        void Serialize(List<SettingItem> settings, string filename)
        {
            var saved = settings.Select(s => new SavedSetting
            {
                SettingId = s.SettingId,
                SettingItemType = s.SettingItemType,
                Units = s.Units,
                ValueType = s.Value.GetType().FullName,
                Value = Convert.ToString(s.Value, CultureInfo.InvariantCulture)
            });
            // Settings always go to the settings folder and replace any file of the same name.
            File.WriteAllText(Path.Combine(Folder(false), filename), JsonSerializer.Serialize(saved));
        }

        IEnumerable<SettingItem> Deserialize(string filename)
        {
            var saved = JsonSerializer.Deserialize<List<SavedSetting>>(File.ReadAllText(Path.Combine(Folder(false), filename)));
            // The Select is lazy, so values are parsed while AddRange walks it, and a bad entry
            // throws there.
            return saved.Select(s =>
            {
                // App types are looked up in SettingItem's assembly first, then by Type.GetType
                // for framework types such as System.Int32.
                Type type = typeof(SettingItem).Assembly.GetType(s.ValueType) ?? Type.GetType(s.ValueType);
                // An enum is parsed from its stored name; any other type is converted back with
                // the invariant culture, so "2.5" with System.Double gives 2.5.
                return new SettingItem
                {
                    SettingId = s.SettingId,
                    SettingItemType = s.SettingItemType,
                    Units = s.Units,
                    Value = type.IsEnum ? Enum.Parse(type, s.Value) : Convert.ChangeType(s.Value, type, CultureInfo.InvariantCulture)
                };
            });
        }
    }
}
