/*
 * Declares file storage operations: async text save and load, byte streaming, listing, copying,
 * deleting and existence checks, and serializing pump and CLevel settings objects.
 */
using System.Threading.Tasks;
using System.Collections.ObjectModel;

namespace EzConnectMobileForms
{
    public interface ISaveAndLoad
    {
        Task SaveTextAsync(bool IsDocumentsPath, string filename, string text);

        Task<string> LoadTextAsync(bool IsDocumentsPath, string filename); 

        /// <summary>
        /// Returns no stream, so the open stream that StreamBytesToFile and CloseStream use must be
        /// held by the implementing object.
        /// </summary>
        void OpenStreamToFile(string filename);

        void CloseStream();

        void StreamBytesToFile(byte[] data);

        ObservableCollection<FileInfo> GetListOfFiles(bool IsDocumentsPath);

        bool CopyFile(bool IsDocumentsPath, string sourceFilename, string destFilename);

        bool DeleteFile(bool IsDocumentsPath, string filename);

        bool FileExists(bool IsDocumentsPath, string filename);

        void SerializePumpSettings(PumpSettingsClass settings, string filename);

        PumpSettingsClass DeserializePumpSettings(string filename);

        void SerializeCLevelSettings(CLevelSettingsClass settings, string filename);

        CLevelSettingsClass DeserializeCLevelSettings(string filename);
    }
}
