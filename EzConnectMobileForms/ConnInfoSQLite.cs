/*
 * Row type for the SQLite table of saved device connections, which ConnInfoSQLiteDatabase reads
 * and writes.
 */
using SQLite;

namespace EzConnectMobileForms
{
    /// <summary>
    /// Persistant storage (passed to ConnInfoSQLiteDatabase)
    /// </summary>
    public class ConnInfoSQLite
    {
        /// <summary>
        /// SQLite fills in Key on a plain Insert, and InsertOrReplace uses Key to find the row to
        /// overwrite.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Key { get; set; }

        public string DeviceID                    { get; set; }

        public string EnteredDeviceName           { get; set; }
        public string Password                    { get; set; }
        public bool   PasswordVerified            { get; set; }
    }
}
