/*
 * Provides a page that downloads a device's event log over the app's communication manager into a
 * local ".EZI" file, and lets the user delete, rename or email the saved files. The download
 * button writes a 50-byte header built from current settings, then reads up to 255 EEPROM packets
 * of event records and one packet of service records. Every record is reshaped into a 50-byte
 * block with a CRC and appended through the ISaveAndLoad stream. Header and records share the
 * EventStream buffer. While a download runs, the back button is blocked and the app and
 * CommManager flags tell other code to hold off.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EzConnectMobileForms
{
    public partial class DownloadLogPage : ContentPage
    {
        /// <summary>
        /// Shared app object whose CommManager does all device reads and writes and holds the flags
        /// this page toggles.
        /// </summary>
        private App _app = null;
        private bool _logDownloadable;
        /// <summary>
        /// Bound to listView; UpdateFileList clears and refills it, so it always mirrors the ".EZI"
        /// files currently in storage.
        /// </summary>
        private ObservableCollection<FileInfo> SavedFiles = new ObservableCollection<FileInfo>();
        /// <summary>
        /// Set for the whole download so the back handler cannot pop the page mid-transfer and
        /// leave the stream open.
        /// </summary>
        private bool _disableBackButton = false;

        /// <summary>
        /// Scratch 50-byte block: first the file header, then replaced with a new array for every
        /// record before it is written.
        /// </summary>
        private byte[] EventStream;
        /// <summary>
        /// Holds the most recent CommManager.Response; record n is read from it at offset n*32 for
        /// events or n*4 for service entries.
        /// </summary>
        private byte[] InBuff;
        //*Event
        private const int MaxEvents = 4080;
        /// <summary>
        /// Service packet holds up to 128 four-byte entries, so up to 512 bytes of the response are
        /// read for it.
        /// </summary>
        private const int MaxServiceEvents = 128;
        /// <summary>
        /// 255 event packets of 16 records give 4080 records, the same as MaxEvents, which the
        /// progress bar uses as its total.
        /// </summary>
        private const int EventRecordsPerPacket = 16;

        /// <summary>
        /// Running count of parsed records shown by the progress bar; clamped to MaxEvents and
        /// reset to 0 when the bar is hidden.
        /// </summary>
        private int PacketProgress = 0;

        public DownloadLogPage (App app, bool logDownloadable)
		{
			InitializeComponent ();
            _app = app;
            _logDownloadable = logDownloadable;
            // Initial state only; OnConnectionStateChanged later enables or disables the button
            // from the connection state.
            buttonDownloadLog.IsEnabled = _logDownloadable;

            listView.ItemsSource = SavedFiles;

            // Suggested name; the user may edit it, and the TextChanged handler below keeps
            // forbidden characters out.
            entryEnterFileName.Text = BuildFileName(_app._CommManager.GetEnteredDeviceName());

            UpdateFileList();

            // Removed again in UnsubscribeFromEvents, which runs before every PopModalAsync in
            // this page.
            _app._CommManager.ConnectionStateChanged += OnConnectionStateChanged;
           

            buttonBack.Clicked += async (sender, e) =>
            {
                // Ignored while a download is in progress.
                if (!_disableBackButton == true)
                {
                    UnsubscribeFromEvents();
                    await Navigation.PopModalAsync();
                }
            };

            // Runs the whole download: lock out navigation and other commands, write the file,
            // clean up on failure, return the unit to its normal mode, then restore every flag in
            // reverse.
            buttonDownloadLog.Clicked += async (sender, e) =>
            {
                UpdateProgressBar(true, "Creating Control Header...", 0);

                // Paired with LetScreenSleep below, which runs on both the success and failure
                // paths.
                DependencyService.Get<IAppResources>().KeepScreenOn();
                
                _disableBackButton = true;
                buttonDownloadLog.IsEnabled = false;

                _app._downloadingLog = true;

                //Wait for the CommLock to be released in case there is another threaded command that is pending.
                while (_app._CommManager.CommLock == true)
                {
                    // Polls every 100 ms; there is no timeout, so the download waits as long as
                    // CommLock stays set.
                    await Task.Delay(100);
                }
                //Must be set here to prevent other functions from generating their own timeout error.
                _app._CommManager.LoadingData = true;

                // Picks a name not yet on disk, so an earlier log is never overwritten.
                string filename = CheckFileNameDuplicates(entryEnterFileName.Text);

                //download the log file from EPROM.
                bool logDownloadFailed = false;
                if ((await CreateDownloadFile(filename)) == true)
                {
                    UpdateFileList();
                }
                else
                {
                    // A failed download can leave a partial file, since CreateDownloadFile may
                    // have written the header before failing; it is removed so only complete logs
                    // are listed.
                    if (DependencyService.Get<ISaveAndLoad>().FileExists(true, filename) == true)
                    {
                        DependencyService.Get<ISaveAndLoad>().DeleteFile(true, filename);
                    }
                    logDownloadFailed = true;
                }

                // Skipped if the link dropped, since the reset would have to be written to the
                // unit.
                if (_app._CommManager.IsConnected())
                {
                    //Lets set the unit back to Run mode
                    await _app._CommManager.ResetOperatingMode();
                }

                // Flags are cleared before the error alert, so other code is not held off while
                // the alert is shown.
                _app._downloadingLog = false;
                _app._CommManager.LoadingData = false;

                buttonDownloadLog.IsEnabled = true;
                _disableBackButton = false;

                DependencyService.Get<IAppResources>().LetScreenSleep();

                UpdateProgressBar(false, "", 0);

                // A failed download also closes the page after the alert.
                if (logDownloadFailed == true)
                {
                    await DisplayAlert("Error!", "Unable to download the log file.", "OK");

                    UnsubscribeFromEvents();

                    await Navigation.PopModalAsync();
                }
            };

            // Clearing SelectedItem at the end fires this handler again with a null item, which
            // the first check turns away.
            listView.ItemSelected += async (sender, e) =>
            {
                //#1 - check to see if the user actually selected anything
                if (((ListView)sender).SelectedItem == null)
                    return;

                FileInfo fileInfo = (FileInfo)e.SelectedItem;
                //#2 - create a string[] of button names for Xamarin to natively show
                string[] buttons = new string[] { "Delete", "Rename", "Email" };

                // On tablets a second "Cancel" is passed as the destruction button; either choice
                // returns "Cancel", which matches none of the branches below.
                var cancelButtonName = Device.Idiom == TargetIdiom.Tablet ? "Cancel" : null;
                //#3 - Show the actionsheet and await the response string
                var action = await DisplayActionSheet("File Options", "Cancel", cancelButtonName, buttons);

                if (action == "Delete")
                {
                    if (await DisplayAlert("Delete File", "Are you sure you want to Delete (" + fileInfo.FileName + ")?", "Yes", "No") == true)
                    {
                        DependencyService.Get<ISaveAndLoad>().DeleteFile(true, fileInfo.FileName);
                        UpdateFileList();
                    }
                }
                else if (action == "Rename")
                {
                    // Rename takes its target from the file-name entry, made unique, not from a
                    // separate prompt.
                    string filename = CheckFileNameDuplicates(entryEnterFileName.Text);

                    if (await DisplayAlert("Rename File", "Are you sure you want to Rename (" + fileInfo.FileName + ") to (" + filename + ")?", "Yes", "No") == true)
                    {
                        //We need to copy the file and rename it instead. Because after the Rename process is finished there are read/write locks on the file preventing future 
                        //deletion.
                        if (DependencyService.Get<ISaveAndLoad>().CopyFile(true, fileInfo.FileName, filename) == true)
                        {
                            DependencyService.Get<ISaveAndLoad>().DeleteFile(true, fileInfo.FileName);
                        }
                        else
                        {
                            //Since copy and rename failed, we need to remove the new file which should be 0 bytes since file copy fails if destination file already exists.
                            DependencyService.Get<ISaveAndLoad>().DeleteFile(true, filename);
                        }

                        UpdateFileList();
                    }
                }
                else if(action == "Email")
                {
                    var mailService = DependencyService.Get<IMailService>();

                    // A missing mail service and a failed send give the same alert.
                    if (mailService == null || !mailService.SendEmail(fileInfo.FileName))
                    {
                        await DisplayAlert("You need to set up an email account on this device.", "Go into the Mail App and set up an account.", "OK");
                    }
                }

                ((ListView)sender).SelectedItem = null;
             };

            // Setting Text back to the old value raises TextChanged again; that value passes the
            // check, so the revert does not loop.
            entryEnterFileName.TextChanged += async (sender, e) =>
            {
                string newValue = e.NewTextValue;

                if(newValue.Contains("/") || newValue.Contains("\\") || newValue.Contains(":") || newValue.Contains("*") ||
                    newValue.Contains("?") || newValue.Contains("\"") || newValue.Contains("<") || newValue.Contains(">") ||
                    newValue.Contains("|"))
                {
                    entryEnterFileName.Text = e.OldTextValue;
                    await DisplayAlert("Alert!", "File name can't contain any of the following characters: \\/:*?\"<>|", "OK");
                }
            };
        }

        /// <summary>
        /// UI changes are posted to the main thread; any state other than Connected disables the
        /// download button.
        /// </summary>
        private void OnConnectionStateChanged(object sender, ConnectionStateEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (e.connectionState == ConnectionState.Connected)
                {
                    buttonDownloadLog.IsEnabled = true;
                }
                else
                {
                    buttonDownloadLog.IsEnabled = false;
                }
            });
        }

        /// <summary>
        /// Rebuilds SavedFiles from storage and refreshes the count label; a null list leaves it
        /// empty with a count of 0.
        /// </summary>
        private void UpdateFileList()
        {
            //grab the files from the correct folder - no need to sort them
            var files = DependencyService.Get<ISaveAndLoad>().GetListOfFiles(true);

            //load to the bindable file list
            SavedFiles.Clear();

            if (files != null)
            {
                //show only log files
                foreach (var file in files)
                {
                    // Case-sensitive match, so a name ending in ".ezi" is not listed.
                    if (file.FileName.EndsWith(".EZI"))
                        SavedFiles.Add(file);
                }
            }

            labelNumberOfFiles.Text = SavedFiles.Count.ToString();
        }

        /// <summary>
        /// Strips spaces and the characters the entry refuses, then adds a prefix, today's date and
        /// the extension. For example, "Pump 1/A" becomes "Tfr_Pump1A_" plus the yyyyMMdd date plus
        /// ".EZI". A null name gives "NoPanelName".
        /// </summary>
        private string BuildFileName(string deviceName)
        {
            string removedPanelName = "NoPanelName";

            if (deviceName != null)
            {
                removedPanelName = deviceName.Replace(" ", "");
                removedPanelName = removedPanelName.Replace("/", "");
                removedPanelName = removedPanelName.Replace("\\", "");
                removedPanelName = removedPanelName.Replace(":", "");
                removedPanelName = removedPanelName.Replace("*", "");
                removedPanelName = removedPanelName.Replace("?", "");
                removedPanelName = removedPanelName.Replace("\"", "");
                removedPanelName = removedPanelName.Replace("<", "");
                removedPanelName = removedPanelName.Replace(">", "");
                removedPanelName = removedPanelName.Replace("|", "");
            }

            return "Tfr_" + removedPanelName + "_" + DateTime.Now.ToString("yyyyMMdd") + ".EZI";
        }

        /// <summary>
        /// Removes ".EZI" wherever it appears, then tries name.EZI, name(1).EZI, name(2).EZI and so
        /// on until FileExists is false. If "Log.EZI" and "Log(1).EZI" exist, the result is
        /// "Log(2).EZI".
        /// </summary>
        private string CheckFileNameDuplicates(string filename)
        {
            int index = 0;

            string filenameNoExtension = filename.Replace(".EZI", "");

            do
            {
                filename = filenameNoExtension + ((index > 0) ? "(" + index.ToString() + ")" : "") + ".EZI";
                index++;
            } while (DependencyService.Get<ISaveAndLoad>().FileExists(true, filename));

            return filename;
        }

        /// <summary>
        /// Adds incrementProgress to PacketProgress and shows it against 4080. At 2040 the bar is
        /// at 0.5 and the percent label shows 50%. Service records also add to the count, so the
        /// clamp keeps the total at most 4080.
        /// </summary>
        private void UpdateProgressBar(bool isVisible, string status, int incrementProgress)
        {
            stackProgress.IsVisible = isVisible;

            if (isVisible == true)
            {
                labelDownloadStatus.Text = status;

                PacketProgress += incrementProgress;

                if(PacketProgress > MaxEvents)
                {
                    PacketProgress = MaxEvents;
                }

                double progress = 0.0;
                labelFractionDownloaded.Text = (PacketProgress.ToString() + "/" + MaxEvents.ToString());
                progress = (double)PacketProgress / (double)MaxEvents;
                progressDownload.Progress = progress;
                labelPercentDownloaded.Text = String.Format("{0:P0}", progress);
            }
            else
            {
                PacketProgress = 0;
            }
        }

        /// <summary>
        /// Opens the output stream, writes the header block, then appends records through
        /// DownloadRecords. Any exception after the open, including a setting that fails to parse,
        /// closes the stream and returns false. True means the stream was closed after a complete
        /// download.
        /// </summary>
        public async Task<bool> CreateDownloadFile(string filename)
        {
            Settings _settings = EzConnectStatus.Instance.EzConnectSettings;

            //create a file handle for everyone to use
            try
            {
                // The stream is owned by ISaveAndLoad, and StreamBytesToFile and CloseStream use
                // it implicitly, so every exit after this point must close it.
                DependencyService.Get<ISaveAndLoad>().OpenStreamToFile(filename);
            }
            catch (Exception)
            {
                //if the file open fails there is not point in continuing so exit
                return false;
            }

            try
            {
                //pass 1 build header and save
                EventStream = new byte[50];

                //The header
                EventStream[0] = 64;
                EventStream[1] = 69;
                EventStream[2] = 90;
                EventStream[3] = 73;

                //the serial number
                long wLong = long.Parse(_settings.GetSettingByRegisterEnum(SettingIdEnum.SerialNumber).StringValue);
                // Written big-endian into bytes 4 to 7; bytes 8 and 9 are zero padding.
                LongToEventStream(wLong, 4);

                EventStream[8] = 0;
                EventStream[9] = 0;

                //The software version
                EventStream[10] = 48;
                EventStream[11] = 49;
                EventStream[12] = 46;
                EventStream[13] = 48;
                EventStream[14] = 48;

                //The setpoints
                short wInt = GetSettingsValue(SettingIdEnum.StopLevel);
                //dividing by 256 is the same as using 8 bit reads.
                EventStream[15] = (byte)(wInt / 256);
                EventStream[16] = (byte)(wInt - (EventStream[15] * 256));

                wInt = GetSettingsValue(SettingIdEnum.StartLevel);
                EventStream[17] = (byte)(wInt / 256);
                EventStream[18] = (byte)(wInt - (EventStream[17] * 256));

                wInt = GetSettingsValue(SettingIdEnum.OverrideLevel);
                EventStream[19] = (byte)(wInt / 256);
                EventStream[20] = (byte)(wInt - (EventStream[19] * 256));

                wInt = GetSettingsValue(SettingIdEnum.AlarmLevel);
                EventStream[21] = (byte)(wInt / 256);
                EventStream[22] = (byte)(wInt - (EventStream[21] * 256));

                // Enum settings are stored as a single byte each.
                EventStream[23] = (byte)((PumpingDirectionEnum)_settings.GetSettingByRegisterEnum(SettingIdEnum.PumpDirection).Value);
                EventStream[24] = (byte)((PumpSequenceEnum)_settings.GetSettingByRegisterEnum(SettingIdEnum.PumpSequence).Value);

                wLong = _app._CommManager.doFormatTextToSeconds(_settings.GetSettingByRegisterEnum(SettingIdEnum.TimeDoseOnTime).StringValue);
                // The two durations fill bytes 25 to 32 as big-endian longs; bytes 33 to 37 are
                // never set and stay zero.
                LongToEventStream(wLong, 25);

                wLong = _app._CommManager.doFormatTextToSeconds(_settings.GetSettingByRegisterEnum(SettingIdEnum.TimeDoseOffTime).StringValue);
                LongToEventStream(wLong, 29);

                wInt = GetSettingsValue(SettingIdEnum.MaxLevel);
                EventStream[38] = (byte)(wInt / 256);
                EventStream[39] = (byte)(wInt - (EventStream[38] * 256));

                EventStream[40] = (byte)((UnitsOfMeasureEnum)_settings.GetSettingByRegisterEnum(SettingIdEnum.SensorUnits).Value);
                EventStream[41] = (byte)((PumpConfigurationEnum)_settings.GetSettingByRegisterEnum(SettingIdEnum.PumpConfig).Value);
                EventStream[42] = (byte)((PumpingOperationEnum)_settings.GetSettingByRegisterEnum(SettingIdEnum.Dosing).Value);

                EventStream[43] = 0;

                // The timestamp of the download is packed into two 16-bit words, bytes 44 to 47,
                // stored high byte first.
                ushort wUShort = doBuildConfigDate1();
                EventStream[44] = (byte)(wUShort / 256);
                EventStream[45] = (byte)(wUShort - (EventStream[44] * 256));

                wUShort = doBuildConfigDate2();
                EventStream[46] = (byte)(wUShort / 256);
                EventStream[47] = (byte)(wUShort - (EventStream[46] * 256));

                // The header's last two bytes are constants, not a CRC; only record blocks get a
                // CRC from doBuildRecord.
                EventStream[48] = 48;
                EventStream[49] = 48;

                DependencyService.Get<ISaveAndLoad>().StreamBytesToFile(EventStream);

                //pass 2 append 
                if ((await DownloadRecords(filename) == false))
                {//close the file and exit if fails
                    DependencyService.Get<ISaveAndLoad>().CloseStream();
                    return false;
                }

                //close the file when done
                DependencyService.Get<ISaveAndLoad>().CloseStream();
            }
            catch
            {
                //close the file and exit if fails
                DependencyService.Get<ISaveAndLoad>().CloseStream();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parses the setting text as a number, scales it by 10 when the unit's SensorUnits
        /// register is tenths of inches, and truncates to short. For example "12.5" becomes 125,
        /// and "7.39" stays 7 in other units.
        /// </summary>
        private short GetSettingsValue(SettingIdEnum id)
        {
            SettingItem _settingsItem = EzConnectStatus.Instance.EzConnectSettings.GetSettingByRegisterEnum(id);

            //convert the text to a integer value
            double workInt = double.Parse(_settingsItem.StringValue);
            // The units come from the raw register cache, not from the settings object used for
            // the value.
            if ((UnitsOfMeasureEnum)_app._CommManager.RegisterValues[(int)SettingIdEnum.SensorUnits] == UnitsOfMeasureEnum.TenthsOfInches)
            {
                workInt = workInt * 10;
            }
            return (short)workInt;
        }

        private ushort doBuildConfigDate1()
        {
            // Packs hour*2048 + day*64 + (year - 2000). At hour 13, day 5, year 2021 this gives
            // 26624 + 320 + 21 = 26965.
            return (ushort)(DateTime.Now.Hour * 2048 + DateTime.Now.Day * 64 + (DateTime.Now.Year - 2000));

        }

        private ushort doBuildConfigDate2()
        {
            // Packs second*1024 + minute*32 + month. For example 10 s, 20 min, month 3 gives 10240
            // + 640 + 3 = 10883.
            return (ushort)(DateTime.Now.Second * 1024 + DateTime.Now.Minute * 32 + DateTime.Now.Month);
        }

        /// <summary>
        /// Writes the value as four big-endian bytes starting at index. For example 100000 gives 0,
        /// 1, 134 and 160, since 65536 + 134*256 + 160 = 100000.
        /// </summary>
        private void LongToEventStream(long workInt, int index)
        {
            long temp = workInt / 16777216;
            EventStream[index] = (byte)temp;
            workInt -= temp * 16777216;

            temp = workInt / 65536;
            EventStream[index + 1] = (byte)(temp);
            workInt -= temp * 65536;

            temp = workInt / 256;
            EventStream[index + 2] = (byte)(temp);
            EventStream[index + 3] = (byte)(workInt - (temp * 256));
        }

        /// <summary>
        /// Returns true only if every event packet and the service packet was read. A packet that
        /// keeps failing ends the download with false.
        /// </summary>
        private async Task<bool> DownloadRecords(string filename)
        {
            //At this point we are ready to read the EEPROM into the RecordQueue.
            //First turn off isPhoneUpdating directive on unit
            //This is done since the unit can write to the EEPROM events directly from Timer2 interrupt routine and it won't know if the phone is done reading.
            int recordsRead = 16;
            int errors = 0;
            // The local register cache is updated before the write to the unit.
            _app._CommManager.RegisterValues[(int)SettingIdEnum.OperatingMode] = 1;
            if (await _app._CommManager.Write((int)SettingIdEnum.OperatingMode, 1) == false)
                return false;

            //Now download the events 4080 bytes to queue
            int trys = 0;
            // Stops after address 254 or at the first packet with an empty record, which
            // doParseRecord reports as false.
            for (int index = 0; (index < 255) && (recordsRead == EventRecordsPerPacket); index++)
            {
                trys = 0;
                bool success = false;

                do
                {
                    // On success the packet bytes are taken from CommManager.Response inside
                    // doParseRecord.
                    success = await _app._CommManager.ReadEEPROM(index);

                    if (success == true)
                    {
                        // On a break, recordsRead holds the number of records written, which is
                        // below 16, so the outer loop stops.
                        for (recordsRead = 0; recordsRead < EventRecordsPerPacket; recordsRead++)
                        {
                            if (doParseRecord(filename, true, recordsRead) == false)
                            {
                                break;
                            }

                            // Posted to the main thread once per record, so each record adds 1 to
                            // the bar.
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                UpdateProgressBar(true, "Downloading Event records...", 1);
                            });
                        }
                    }
                    else
                    {
                        errors++;
                    }

                    //Early Exit
                    if ((success == true) || (_app._CommManager.readErrors >= 9))
                    {
                        break;
                    }

                    trys++;
                } while (trys < 10); //we have tried 10 times give up; // exit this record without incrementing the counter.

                if (success == false)
                {
                    return false; //We need to exit the loop with a failure if these reads don't succeed
                }
            }

            //lastly service events
            bool successService = false;
            trys = 0;
            do
            {
                // Address 255 is read once after the event packets, with the same retry rules.
                successService = await _app._CommManager.ReadEEPROM(255); //address of most service events

                if (successService == true)
                {
                    // Service entries are parsed until the first empty one or all 128.
                    for (recordsRead = 0; recordsRead < MaxServiceEvents; recordsRead++)
                    {
                        if (doParseRecord(filename, false, recordsRead) == false)
                        {
                            break;
                        }

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            UpdateProgressBar(true, "Downloading Service records...", 1);
                        });
                    }
                }
                else
                {
                    errors++;
                }
                //Early Exit
                if ((successService == true) || (_app._CommManager.readErrors >= 9)) { break; }
                trys++;
            } while (trys < 10); //we have tried 10 times give up; // exit this record without incrementing the counter.

            if (successService == false)
            {
                return false; //We need to exit the loop with a failure if these reads don't succeed
            }

            return true;
        }

        /// <summary>
        /// Builds record n from the last response into a new 50-byte block and appends it to the
        /// open stream. Returns false, writing nothing, when the four date bytes are all 255. A
        /// source word of 0xFFFF maps to 255, 255 in both date helpers, so such a record is treated
        /// as empty.
        /// </summary>
        private bool doParseRecord(string filename, bool bEvent, int n)
        {
            InBuff = _app._CommManager.Response;

            EventStream = new byte[50];
            doBuildRecord(bEvent, n);
            if ((EventStream[44] == 255) && (EventStream[45] == 255) && (EventStream[46] == 255) && (EventStream[47] == 255))
            {
                return false;
            }

            DependencyService.Get<ISaveAndLoad>().StreamBytesToFile(EventStream);

            return true;
        }

        /// <summary>
        /// An event record consumes 32 response bytes, exactly one slot at n*32, and scatters them
        /// into fixed positions, zeroing the high halves of widened fields. A service record uses 4
        /// bytes at n*4 and marks byte 43 with 25. Byte 1 is never set and stays zero.
        /// </summary>
        private void doBuildRecord(bool bEvent, int n)
        {
            int InIndex;
            if (bEvent)
            {
                InIndex = n * 32;
                EventStream[43] = InBuff[InIndex++]; //Alarms
                EventStream[0] = InBuff[InIndex++];

                EventStream[10] = 0; EventStream[11] = 0;

                //96 75
                EventStream[12] = InBuff[InIndex++]; EventStream[13] = InBuff[InIndex++];

                EventStream[26] = 0; EventStream[27] = 0;

                //124 95
                EventStream[28] = InBuff[InIndex++]; EventStream[29] = InBuff[InIndex++];

                //155 116
                EventStream[38] = InBuff[InIndex++]; EventStream[39] = InBuff[InIndex++];

                //163 122
                EventStream[2] = InBuff[InIndex++]; EventStream[3] = InBuff[InIndex++]; EventStream[4] = InBuff[InIndex++]; EventStream[5] = InBuff[InIndex++];

                EventStream[6] = 0; EventStream[7] = 0;

                EventStream[8] = InBuff[InIndex++]; EventStream[9] = InBuff[InIndex++];

                EventStream[40] = InBuff[InIndex++]; EventStream[41] = InBuff[InIndex++];

                //179 134
                EventStream[14] = InBuff[InIndex++]; EventStream[15] = InBuff[InIndex++]; EventStream[16] = InBuff[InIndex++];

                //183 137
                //times
                EventStream[17] = InBuff[InIndex++];

                EventStream[18] = 0; EventStream[19] = 0;

                EventStream[20] = InBuff[InIndex++]; EventStream[21] = InBuff[InIndex++];
                EventStream[34] = 0; EventStream[35] = 0;
                EventStream[36] = InBuff[InIndex++]; EventStream[37] = InBuff[InIndex++];

                EventStream[22] = 0; EventStream[23] = 0;

                EventStream[24] = InBuff[InIndex++]; EventStream[25] = InBuff[InIndex++];
                EventStream[30] = 0; EventStream[31] = 0;
                EventStream[32] = InBuff[InIndex++]; EventStream[33] = InBuff[InIndex++];
                // C# evaluates arguments left to right, so the first byte read is passed as the
                // high byte.
                doBuildYDH(InBuff[InIndex++], InBuff[InIndex++]);
                doBuildMMS(InBuff[InIndex++], InBuff[InIndex++]);
            }
            else
            {
                InIndex = n * 4;
                EventStream[43] = 25; //Service
                doBuildYDH(InBuff[InIndex++], InBuff[InIndex++]);
                doBuildMMS(InBuff[InIndex++], InBuff[InIndex++]);
            }

            // CRC over bytes 0 to 47 starting from 65535, stored high byte then low byte in 48 and
            // 49.
            ushort crcHold = 65535;
            for (int i = 0; i <= 47; i++)
            {
                _app._CommManager.CalcCRC(crcHold, EventStream[i], out crcHold); // update the Comm_checksum to include this byte
            }

            EventStream[48] = (byte)(crcHold / 256);
            EventStream[49] = (byte)(crcHold & 0xFF);
        }

        /// <summary>
        /// Splits the word into its top 6 bits, middle 5 bits and low 5 bits. It repacks them as
        /// top + middle*64 + low*2048, the layout of doBuildConfigDate1. For example bytes 4 and 69
        /// give word 1093, fields 1, 2 and 5, and 1 + 128 + 10240 = 10369, stored as 40 and 129.
        /// </summary>
        private void doBuildYDH(byte inHigh, byte inLow)
        {
            int wInt = inHigh * 256 + inLow;
            int wHold = wInt / 1024;
            int hourHold = wHold;
            wInt -= wHold * 1024;
            wHold = wInt / 32;
            hourHold += wHold * 64;
            wInt -= wHold * 32;
            hourHold += (wInt * 2048);
            EventStream[44] = (byte)(hourHold / 256);
            EventStream[45] = (byte)(hourHold - (EventStream[44] * 256));
        }

        /// <summary>
        /// Splits the word into its top 4 bits, middle 6 bits and low 6 bits, and repacks them as
        /// top + middle*16 + low*1024. For example bytes 16 and 200 give word 4296, fields 1, 3 and
        /// 8, and 1 + 48 + 8192 = 8241, stored as 32 and 49.
        /// </summary>
        private void doBuildMMS(byte inHigh, byte inLow)
        {
            int wInt = inHigh * 256 + inLow;
            int wHold = wInt / 4096;
            int hourHold = wHold;
            wInt -= wHold * 4096;
            wHold = wInt / 64;
            hourHold += (wHold * 16);
            wInt -= wHold * 64;
            hourHold += (wInt * 1024);
            EventStream[46] = (byte)(hourHold / 256);
            EventStream[47] = (byte)(hourHold - (EventStream[46] * 256));
        }

        /// <summary>
        /// Must run before the page closes so the CommManager event no longer refers to this page.
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            _app._CommManager.ConnectionStateChanged -= OnConnectionStateChanged;
        }
    }
}
