/*
 * Holds one file name, set through the constructor or the property.
 */
namespace EzConnectMobileForms
{
    public class FileInfo
    {
        public FileInfo(string f)
        {
            FileName = f;
        }

        public string FileName { get; set; }
    }
}
