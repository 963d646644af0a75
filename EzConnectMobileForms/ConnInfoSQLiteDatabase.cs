/*
 * Keeps saved connection rows in a SQLite file in the user's documents folder and offers listing,
 * lookup by key, deletion and two ways to write a row. The constructor opens the file and creates
 * the table if it is not there yet, and every other method goes through that one connection.
 * AddConnInfoSQLite lets SQLite choose the key, while InsertConnInfoSQLite writes under a key the
 * caller gives and overwrites any row that already has it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace EzConnectMobileForms
{
    public class ConnInfoSQLiteDatabase
    {
        private SQLiteConnection _connection;

        public ConnInfoSQLiteDatabase()
        {
            string dbName = "ConnInfoSQLite.db3";
            string dbPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), dbName);
            _connection = new SQLiteConnection(dbPath, storeDateTimeAsTicks: true);
            _connection.CreateTable<ConnInfoSQLite>();
        }

        /// <summary>
        /// GetAllConnInfoSQLite
        /// </summary>
        public IEnumerable<ConnInfoSQLite> GetAllConnInfoSQLite()
        {
            // ToList runs the query at once, so callers get a filled list rather than a live
            // query.
            return _connection.Table<ConnInfoSQLite>().Select(t => t).ToList();
        }

        /// <summary>
        /// GetConnInfoSQLite
        /// </summary>
        public ConnInfoSQLite GetConnInfoSQLite(int key)
        {
            // Returns null when no row has this key.
            return _connection.Table<ConnInfoSQLite>().FirstOrDefault(t => t.Key == key);
        }

        /// <summary>
        /// DeleteConnInfoSQLite
        /// </summary>
        public void DeleteConnInfoSQLite(int key)
        {
            // Deletes by primary key, and a key that is not stored deletes nothing.
            _connection.Delete<ConnInfoSQLite>(key);
        }

        /// <summary>
        /// AddConnInfoSQLite
        /// </summary>
        public void AddConnInfoSQLite(
            string deviceID,
            string enteredDeviceName,
            string password,
            bool passwordVerified)
        {
            var connInfoSQLite = new ConnInfoSQLite
            {
                DeviceID           = deviceID,

                EnteredDeviceName  = enteredDeviceName,
                Password           = password,
                PasswordVerified   = passwordVerified
            };

            _connection.Insert(connInfoSQLite);
        }

        /// <summary>
        /// InsertConnInfoSQLite
        /// </summary>
        public void InsertConnInfoSQLite(
            int    key,
            string deviceID,
            string enteredDeviceName,
            string password,
            bool   passwordVerified)
        {
            var connInfoSQLite = new ConnInfoSQLite
            {
                Key                = key,
                DeviceID           = deviceID,

                EnteredDeviceName  = enteredDeviceName,
                Password           = password,
                PasswordVerified   = passwordVerified
            };

            // If key 3 is already stored, row 3 is replaced with these values; otherwise a new row
            // is added with key 3.
            _connection.InsertOrReplace(connInfoSQLite);
        }
    }
}
