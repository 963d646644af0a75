/*
 * Talks to a panel over Bluetooth LE. It scans for devices and lists each one with what the local
 * database stores about it, connects, looks up the service and its two characteristics, and sends
 * the PIN. Once the PIN is accepted, Poll loops: it runs a full LoadData when LoadDataFlag is set,
 * then the writes that pages request through the public flags, then a read of the live registers
 * into the shared EzConnectStatus settings. Every request goes through Exchange, which writes one
 * frame and waits for one notification. The _link counter changes on each connect, drop or
 * disconnect, and every pending step compares its own copy with it, so work from an older link
 * stops.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Forms;
using EzConnectMobileForms;

namespace EzConnectMobileCore
{
    /// <summary>
    /// The Bluetooth LE link to a panel: scanning, connecting with the PIN, a poll of the live
    /// registers about once a second, the requests the pages raise by flags, and the writes and
    /// EEPROM reads of settings and log. Frames are Modbus RTU: address, function, data, CRC-16.
    /// </summary>
    public class CommManager
    {
        /// <summary>
        /// The service looked up after connecting; its two characteristics carry the frames, Rx by
        /// notification and Tx by write.
        /// </summary>
        static readonly Guid ServiceUuid = new Guid("6e400001-b5a3-f393-e0a9-e50e24dcca9e");
        static readonly Guid RxUuid = new Guid("6e400003-b5a3-f393-e0a9-e50e24dcca9e");
        static readonly Guid TxUuid = new Guid("6e400002-b5a3-f393-e0a9-e50e24dcca9e");
        /// <summary>
        /// Every frame starts with this address, and Exchange rejects an answer that carries any
        /// other address.
        /// </summary>
        const byte PanelAddress = 1;
        /// <summary>
        /// The function codes of the four requests; an answer must repeat the request's code to be
        /// accepted.
        /// </summary>
        const byte FunctionRead = 3, FunctionWrite = 6, FunctionPin = 0x41, FunctionBlock = 0x42;
        const int ScanMilliseconds = 5000;
        /// <summary>
        /// How long Exchange waits for a notification after writing a frame before it counts the
        /// frame as failed.
        /// </summary>
        const int AnswerMilliseconds = 2000;
        /// <summary>
        /// The number of registers read on each poll beat, from register 0 through CurrentDateTime
        /// itself, so it is one more than that id.
        /// </summary>
        const int LiveRegisters = (int)SettingIdEnum.CurrentDateTime + 1;

        readonly IAdapter _adapter = CrossBluetoothLE.Current.Adapter;
        readonly ConnInfoSQLiteDatabase _database = new ConnInfoSQLiteDatabase();
        ConnectionInfo _connection;
        ConnectionState _state = ConnectionState.Disconnected;
        CancellationTokenSource _connectCancel;
        /// <summary>
        /// Link generation: each connect takes a new value and each drop, loss or disconnect bumps
        /// it, so loops and awaits of an older link see a mismatch and stop.
        /// </summary>
        int _link;
        /// <summary>
        /// Frame counts since the last ClearPacketStatus; each Exchange adds one to sent and one to
        /// either received or failed.
        /// </summary>
        int _packetsSent, _packetsFailed, _packetsReceived;

        /// <summary>
        /// Found devices in order of discovery, one entry per device id, cleared at each new scan.
        /// </summary>
        public ObservableCollection<ConnectionInfo> _discoveredConnections = new ObservableCollection<ConnectionInfo>();

        public event EventHandler ScanTimeout;
        public event EventHandler<ConnectionStateEventArgs> ConnectionStateChanged;
        public event EventHandler<PacketErrorsEventArgs> PacketErrorsUpdated;

        /// <summary>Held during each exchange of the poll; others wait for it to clear.</summary>
        public bool CommLock;
        /// <summary>Set while a page writes or downloads on its own; the poll pauses.</summary>
        public bool LoadingData;

        // Requests that the poll carries out on its next beat.
        public bool LoadDataFlag;
        public bool SyncClock;
        public bool SendHOA;
        public int Pump1HOAToWrite = -1;
        public int Pump2HOAToWrite = -1;
        public bool ErasePump1RunTime;
        public bool ErasePump1CycleCount;
        public bool ErasePump2RunTime;
        public bool ErasePump2CycleCount;

        /// <summary>The raw value of each register, as last read or written.</summary>
        public int[] RegisterValues = new int[(int)SettingIdEnum.MaxSettingIDEnum];
        /// <summary>The data of the last EEPROM block read.</summary>
        public byte[] Response;
        /// <summary>
        /// Failed EEPROM block reads, reset to 0 on each connect.
        /// </summary>
        public int readErrors;

        public CommManager()
        {
            // A scan ends on its own after this many milliseconds and raises ScanTimeoutElapsed,
            // which is passed on as ScanTimeout.
            _adapter.ScanTimeout = ScanMilliseconds;
            // Adapter events are moved onto the main thread, so the discovery list is changed and
            // the events are raised there.
            _adapter.DeviceDiscovered += (sender, e) => Device.BeginInvokeOnMainThread(() => OnDeviceDiscovered(e.Device));
            _adapter.ScanTimeoutElapsed += (sender, e) => Device.BeginInvokeOnMainThread(() => ScanTimeout?.Invoke(this, EventArgs.Empty));
            _adapter.DeviceConnectionLost += (sender, e) => Device.BeginInvokeOnMainThread(() =>
            {
                // Only the loss of the current device while connected counts; bumping the link
                // stops its Poll before the error is reported.
                if (_connection != null && e.Device == _connection.Device && IsConnected())
                {
                    _link++;
                    SetState(ConnectionState.DisconnectedError, ConnectionStateErrors.Communication_Error);
                }
            });
        }

        public void StartScanningForDevices()
        {
            // Earlier results are cleared first; the scan call is not awaited, so this method
            // returns at once.
            _discoveredConnections.Clear();
            _adapter.StartScanningForDevicesAsync();
        }

        public void StopScanningForDevices()
        {
            _adapter.StopScanningForDevicesAsync();
        }

        /// <summary>A found panel, with what the database knows of it.</summary>
        void OnDeviceDiscovered(IDevice device)
        {
            // The adapter can report the same device more than once during a scan, and only the
            // first report adds an entry.
            if (_discoveredConnections.Any(c => c.Device.Id == device.Id))
            {
                return;
            }
            var row = StoredRow(device);
            // StoredConnectionState is 0 for a device with no stored row, Favorite for one that is
            // stored but unverified, and Authorized once its PIN has been verified.
            _discoveredConnections.Add(new ConnectionInfo
            {
                Device = device,
                EnteredDeviceName = row?.EnteredDeviceName,
                Password = row?.Password,
                PasswordVerified = row != null && row.PasswordVerified,
                StoredConnectionState = row == null ? 0 : row.PasswordVerified ? StoredConnectionState.Authorized : StoredConnectionState.Favorite
            });
        }

        ConnInfoSQLite StoredRow(IDevice device)
        {
            // Reads every stored row and matches the device id as text; the result is null when
            // the device was never stored.
            return _database.GetAllConnInfoSQLite().FirstOrDefault(r => r.DeviceID == device.Id.ToString());
        }

        void Store(ConnectionInfo connection)
        {
            var row = StoredRow(connection.Device);
            if (row == null)
            {
                // With no row yet, a new one is added with the name, PIN and verified flag.
                _database.AddConnInfoSQLite(connection.Device.Id.ToString(), connection.EnteredDeviceName, connection.Password, connection.PasswordVerified);
            }
            else
            {
                // For an existing row, its key and device id are passed back with the current
                // name, PIN and flag.
                _database.InsertConnInfoSQLite(row.Key, row.DeviceID, connection.EnteredDeviceName, connection.Password, connection.PasswordVerified);
            }
        }

        public async void ConnectToDevice(ConnectionInfo connection)
        {
            // Takes a fresh link value; a later connect, a disconnect or a drop changes _link, and
            // each check below then ends this attempt without reporting anything.
            int link = ++_link;
            // Kept so that DisconnectFromDevice can cancel the connect while it is still pending.
            var cancel = _connectCancel = new CancellationTokenSource();
            _connection = connection;
            readErrors = 0;
            SetState(ConnectionState.Connecting);
            try
            {
                await _adapter.ConnectToDeviceAsync(connection.Device, cancellationToken: cancel.Token);
            }
            catch (Exception)
            {
                // A failed connect is reported only when it belongs to the latest attempt, so one
                // cancelled by a disconnect stays quiet.
                if (link == _link)
                {
                    SetState(ConnectionState.DisconnectedError, ConnectionStateErrors.Device_Failed_To_Connect);
                }
                return;
            }
            if (link != _link)
            {
                return;
            }

            connection.Service = await connection.Device.GetServiceAsync(ServiceUuid);
            if (connection.Service == null)
            {
                Drop(ConnectionStateErrors.No_Matching_Service_Discovered);
                return;
            }
            connection.CharacteristicRx = await connection.Service.GetCharacteristicAsync(RxUuid);
            connection.CharacteristicTx = await connection.Service.GetCharacteristicAsync(TxUuid);
            if (connection.CharacteristicRx == null || connection.CharacteristicTx == null)
            {
                Drop(ConnectionStateErrors.No_Matching_Characteristic_Discovered);
                return;
            }
            // Notifications on Rx must be on before the first Exchange, because answers arrive
            // only as Rx value updates.
            await connection.CharacteristicRx.StartUpdatesAsync();

            // The PIN goes out as its ASCII bytes; the answer's data is one byte, 1 for accepted
            // and any other value for refused.
            byte[] answer = await Exchange(FunctionPin, Encoding.ASCII.GetBytes(connection.Password));
            if (link != _link)
            {
                return;
            }
            // A missing answer, or data of any length other than 1, drops the link with a
            // communication error.
            if (answer == null || answer.Length != 1)
            {
                Drop(ConnectionStateErrors.Communication_Error);
                return;
            }
            connection.PasswordVerified = answer[0] == 1;
            if (!connection.PasswordVerified)
            {
                // The refused PIN is forgotten, so the next pick of this panel asks again.
                connection.Password = null;
                Store(connection);
                _link++;
                await _adapter.DisconnectDeviceAsync(connection.Device);
                SetState(ConnectionState.DisconnectedIncorrectPasswordSequence);
                return;
            }
            connection.StoredConnectionState = StoredConnectionState.Authorized;
            // Saves the verified PIN and the name, so the panel shows as authorized on the next
            // scan.
            Store(connection);
            SetState(ConnectionState.ConnectedPasswordVerified);
            // Poll is not awaited; it runs with this attempt's link value until _link changes.
            Poll(link);
        }

        /// <summary>The link's loop: requests, then the live registers, about once a second.</summary>
        async void Poll(int link)
        {
            // Each pass waits one second at its end, even while LoadingData pauses the exchanges.
            while (link == _link)
            {
                if (!LoadingData)
                {
                    CommLock = true;
                    if (LoadDataFlag)
                    {
                        await LoadData(link);
                    }
                    // LoadData may have dropped the link, and in that case no more frames go out
                    // on this pass.
                    if (link == _link)
                    {
                        await CarryOutRequests();
                        if (await ReadRegisters(0, LiveRegisters))
                        {
                            // Only settings with an id in the live range are refreshed here, and
                            // ids from StopLevel through SensorUnits are skipped, so only LoadData
                            // sets those.
                            foreach (var setting in EzConnectStatus.Instance.EzConnectSettings.SettingsList.Where(s => (int)s.SettingId < LiveRegisters && !IsSetting(s.SettingId)))
                            {
                                setting.Value = ToValue(setting);
                            }
                            EzConnectStatus.Instance.DataUpdated();
                        }
                    }
                    CommLock = false;
                }
                await Task.Delay(1000);
            }
        }

        static bool IsSetting(SettingIdEnum id)
        {
            // Relies on the enum order: every id from StopLevel through SensorUnits counts as a
            // setting.
            return id >= SettingIdEnum.StopLevel && id <= SettingIdEnum.SensorUnits;
        }

        /// <summary>Reads every register into the settings.</summary>
        async Task LoadData(int link)
        {
            // The flag is cleared first, so a failed load is not retried on the next beat;
            // ReconnectToDevice sets it again.
            LoadDataFlag = false;
            SetState(ConnectionState.ConnectedLoadingData);
            // One read starting at register 0 covers all of RegisterValues.
            if (!await ReadRegisters(0, RegisterValues.Length))
            {
                if (link == _link)
                {
                    // A failed load drops the link only if that link is still the current one.
                    Drop(ConnectionStateErrors.Failed_To_Load_Settings);
                }
                return;
            }
            foreach (var setting in EzConnectStatus.Instance.EzConnectSettings.SettingsList)
            {
                setting.Value = ToValue(setting);
            }
            // Every setting gets its value before either event is raised, so handlers see a
            // complete set.
            EzConnectStatus.Instance.SettingsUpdated();
            EzConnectStatus.Instance.DataUpdated();
            SetState(ConnectionState.ConnectedLoadingDataSuccessful);
        }

        /// <summary>
        /// Each request flag is cleared before its write, so a write the panel refuses is not tried
        /// again; the order is clock, then HOA, then the four erases.
        /// </summary>
        async Task CarryOutRequests()
        {
            if (SyncClock)
            {
                SyncClock = false;
                // The clock is sent as whole seconds since 2000-01-01 in local time, the same base
                // that ToValue uses to show it.
                await Write((int)SettingIdEnum.CurrentDateTime, (int)(DateTime.Now - new DateTime(2000, 1, 1)).TotalSeconds);
            }
            if (SendHOA)
            {
                SendHOA = false;
                // A value of -1 means no change for that pump, and both values go back to -1 once
                // the HOA request is done.
                if (Pump1HOAToWrite >= 0)
                {
                    await Write((int)SettingIdEnum.Pump1HOA, Pump1HOAToWrite);
                }
                if (Pump2HOAToWrite >= 0)
                {
                    await Write((int)SettingIdEnum.Pump2HOA, Pump2HOAToWrite);
                }
                Pump1HOAToWrite = Pump2HOAToWrite = -1;
            }
            if (ErasePump1RunTime)
            {
                ErasePump1RunTime = false;
                await Write((int)SettingIdEnum.Pump1RunMinutes, 0);
            }
            if (ErasePump1CycleCount)
            {
                ErasePump1CycleCount = false;
                await Write((int)SettingIdEnum.Pump1CycleCount, 0);
            }
            if (ErasePump2RunTime)
            {
                ErasePump2RunTime = false;
                await Write((int)SettingIdEnum.Pump2RunMinutes, 0);
            }
            if (ErasePump2CycleCount)
            {
                ErasePump2CycleCount = false;
                await Write((int)SettingIdEnum.Pump2CycleCount, 0);
            }
        }

        /// <summary>A register's raw value as the setting's runtime type.</summary>
        object ToValue(SettingItem setting)
        {
            // The raw value as last read or written; the id must be below MaxSettingIDEnum.
            int raw = RegisterValues[(int)setting.SettingId];
            switch (setting.SettingId)
            {
                case SettingIdEnum.RevisionNbr:
                    // The version has two decimal places: 123 gives "1.23" and 1005 gives "10.05".
                    return (raw / 100) + "." + (raw % 100).ToString("00");
                case SettingIdEnum.CurrentDateTime:
                    // The value counts seconds since 2000-01-01, so 86400 gives "2000-01-02
                    // 00:00:00".
                    return new DateTime(2000, 1, 1).AddSeconds(raw).ToString("yyyy-MM-dd HH:mm:ss");
            }
            switch (setting.SettingItemType)
            {
                case SettingTypeEnum.PumpStatus: return (PumpStatusEnum)raw;
                case SettingTypeEnum.HoaState: return (PumpHoaEnum)raw;
                // Minutes shown as hh:mm, so 125 gives "02:05".
                case SettingTypeEnum.PumpRunTime: return (raw / 60).ToString("00") + ":" + (raw % 60).ToString("00");
                // Seconds shown as hh:mm:ss, so 5400 gives "01:30:00".
                case SettingTypeEnum.PumpRunTimeEdit: return doFormatSecondsToText(raw);
                case SettingTypeEnum.PumpingOperation: return (PumpingOperationEnum)raw;
                case SettingTypeEnum.PumpConfiguration: return (PumpConfigurationEnum)raw;
                case SettingTypeEnum.PumpingDirection: return (PumpingDirectionEnum)raw;
                case SettingTypeEnum.PumpSequence: return (PumpSequenceEnum)raw;
                case SettingTypeEnum.SensorUnits: return (UnitsOfMeasureEnum)raw;
                case SettingTypeEnum.LevelTransmitter: return (LevelTransmitterEnum)raw;
                case SettingTypeEnum.SensorNumber:
                    // When the panel's units are tenths of inches, a raw 25 is shown as 2.5.
                    if (InTenths())
                    {
                        return raw / 10.0;
                    }
                    return raw;
                // Any other type keeps the raw int.
                default: return raw;
            }
        }

        /// <summary>The registers that hold a level in the panel's units.</summary>
        static bool IsLevel(SettingIdEnum id)
        {
            // StopLevel through AlarmLevel by enum order, plus OpRange; Write scales these by ten
            // when the units are tenths.
            return (id >= SettingIdEnum.StopLevel && id <= SettingIdEnum.AlarmLevel) || id == SettingIdEnum.OpRange;
        }

        bool InTenths()
        {
            // Reads the units from the last raw SensorUnits value, so the result depends on
            // whether that register has been read yet.
            return (UnitsOfMeasureEnum)RegisterValues[(int)SettingIdEnum.SensorUnits] == UnitsOfMeasureEnum.TenthsOfInches;
        }

        public bool IsConnected()
        {
            // Relies on the enum order: every state from Connected upward counts as connected.
            return _state >= ConnectionState.Connected;
        }

        public async void DisconnectFromDevice()
        {
            // Nothing happens when there is no connection or the state is below Connecting, such
            // as after an earlier disconnect.
            if (_connection == null || _state < ConnectionState.Connecting)
            {
                return;
            }
            // Bumping the link before the await stops Poll and any pending ConnectToDevice, and
            // the cancel ends its connect call.
            _link++;
            _connectCancel?.Cancel();
            await _adapter.DisconnectDeviceAsync(_connection.Device);
            SetState(ConnectionState.Disconnected);
        }

        public void ReconnectToDevice()
        {
            if (_connection != null)
            {
                // The new link's first poll beat then reads every register.
                LoadDataFlag = true;
                ConnectToDevice(_connection);
            }
        }

        public void CancelConnectionAttempt()
        {
            if (_state == ConnectionState.Connecting)
            {
                // Only an attempt still in the Connecting state is stopped; a connected link is
                // left alone.
                DisconnectFromDevice();
            }
        }

        void Drop(ConnectionStateErrors error)
        {
            // The disconnect is not awaited; the link is already marked as ended, so the state
            // change is reported at once.
            _link++;
            _adapter.DisconnectDeviceAsync(_connection.Device);
            SetState(ConnectionState.DisconnectedError, error);
        }

        void SetState(ConnectionState state, ConnectionStateErrors error = ConnectionStateErrors.Undefined)
        {
            _state = state;
            // Handlers run on the calling thread before SetState returns.
            ConnectionStateChanged?.Invoke(this, new ConnectionStateEventArgs { connectionState = state, error = error });
        }

        public void WriteDataEvent()
        {
            SetState(ConnectionState.ConnectedWritingData);
        }

        public string GetEnteredDeviceName()
        {
            return _connection?.EnteredDeviceName;
        }

        public void SetEnteredDeviceName(string name)
        {
            // Needs a current connection; the name is stored at once in that device's row.
            _connection.EnteredDeviceName = name;
            Store(_connection);
        }

        public void ClearPacketStatus()
        {
            _packetsSent = _packetsFailed = _packetsReceived = 0;
            OnPacketErrorsUpdated();
        }

        void OnPacketErrorsUpdated()
        {
            // packetsPercentSuccess holds received divided by sent, so 9 of 10 gives 0.9; with
            // nothing sent it is 0.
            PacketErrorsUpdated?.Invoke(this, new PacketErrorsEventArgs
            {
                packetsSentCount = _packetsSent,
                packetsFailedCount = _packetsFailed,
                packetsReceivedCount = _packetsReceived,
                packetsPercentSuccess = _packetsSent == 0 ? 0 : (double)_packetsReceived / _packetsSent
            });
        }

        /// <summary>
        /// Writes one register in the panel's encoding: enums as their numbers, "hh:mm:ss" as
        /// seconds, levels in the panel's units (tenths as tenths). False where the panel refuses.
        /// </summary>
        public async Task<bool> Write(int register, object value)
        {
            int raw;
            // Text with a colon is taken as hh:mm:ss, so "01:30:00" is sent as 5400.
            if (value is string text && text.Contains(":"))
            {
                raw = doFormatTextToSeconds(text);
            }
            else if (value is Enum)
            {
                // Enums are sent as their underlying number.
                raw = Convert.ToInt32(value);
            }
            else
            {
                double number = Convert.ToDouble(value);
                if (IsLevel((SettingIdEnum)register) && InTenths())
                {
                    // In tenths of inches, a level of 2.5 is sent as 25.
                    number *= 10;
                }
                // Math.Round rounds halves to even, so an unscaled 2.5 is sent as 2 and 3.5 as 4.
                raw = (int)Math.Round(number);
            }
            // The data is the register as two bytes and the value as four, both high byte first:
            // 5400 written to register 7 gives 00 07 00 00 15 18.
            byte[] answer = await Exchange(FunctionWrite, (byte)(register >> 8), (byte)register,
                (byte)(raw >> 24), (byte)(raw >> 16), (byte)(raw >> 8), (byte)raw);
            if (answer == null)
            {
                return false;
            }
            // The cached raw value changes only after the panel has answered.
            RegisterValues[register] = raw;
            return true;
        }

        /// <summary>Puts the panel back into run mode.</summary>
        public Task<bool> ResetOperatingMode()
        {
            return Write((int)SettingIdEnum.OperatingMode, 0);
        }

        async Task<bool> ReadRegisters(int start, int count)
        {
            // Start and count go as two bytes each, high byte first, and the answer must hold four
            // bytes per register.
            byte[] answer = await Exchange(FunctionRead, (byte)(start >> 8), (byte)start, (byte)(count >> 8), (byte)count);
            if (answer == null || answer.Length != count * 4)
            {
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                // Each register is four bytes, high byte first, so 00 00 01 2C gives 300.
                RegisterValues[start + i] = (answer[i * 4] << 24) | (answer[i * 4 + 1] << 16) | (answer[i * 4 + 2] << 8) | answer[i * 4 + 3];
            }
            return true;
        }

        /// <summary>Reads a 512-byte EEPROM block into Response.</summary>
        public async Task<bool> ReadEEPROM(int block)
        {
            // The block number goes out as one byte, so only its low 8 bits are sent.
            byte[] answer = await Exchange(FunctionBlock, (byte)block);
            if (answer == null || answer.Length != 512)
            {
                readErrors++;
                return false;
            }
            // Response is replaced only by a full 512-byte answer; a failed read leaves the last
            // block in place.
            Response = answer;
            return true;
        }

        /// <summary>
        /// Sends one frame and waits for the panel's answer. Returns its data, or null where the
        /// answer is missing, malformed, or an exception (a refusal); those count as failed.
        /// </summary>
        async Task<byte[]> Exchange(byte function, params byte[] data)
        {
            // The Connecting state is enough, so the PIN exchange in ConnectToDevice can run
            // before the link counts as connected.
            if (_connection?.CharacteristicTx == null || _state < ConnectionState.Connecting)
            {
                return null;
            }
            // The frame is the address, the function, the data, then the CRC low byte and high
            // byte, so 4 data bytes make an 8-byte frame.
            var frame = new byte[data.Length + 4];
            frame[0] = PanelAddress;
            frame[1] = function;
            data.CopyTo(frame, 2);
            ushort crc = Crc(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);

            // Continuations run asynchronously, so the code after the await does not run inside
            // the Rx event handler.
            var received = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Only the first notification is kept, so the whole answer must arrive in one
            // notification; later ones are ignored.
            EventHandler<CharacteristicUpdatedEventArgs> onValue = (sender, e) => received.TrySetResult(e.Characteristic.Value);
            ICharacteristic rx = _connection.CharacteristicRx;
            // The handler is subscribed before the write, so an answer that comes back at once is
            // not missed.
            rx.ValueUpdated += onValue;
            _packetsSent++;
            byte[] answer = null;
            try
            {
                await _connection.CharacteristicTx.WriteAsync(frame);
                // No answer within AnswerMilliseconds gives null, and so does any exception from
                // the write.
                if (await Task.WhenAny(received.Task, Task.Delay(AnswerMilliseconds)) == received.Task)
                {
                    answer = received.Task.Result;
                }
            }
            catch (Exception)
            {
                answer = null;
            }
            finally
            {
                // The handler is removed in finally, so later notifications cannot complete this
                // exchange.
                rx.ValueUpdated -= onValue;
            }

            // The CRC is computed over all but the last two bytes, which hold it low byte first;
            // an answer carrying a different function code fails as well.
            bool valid = answer != null && answer.Length >= 4 && answer[0] == PanelAddress
                && Crc(answer, answer.Length - 2) == answer[answer.Length - 2] + answer[answer.Length - 1] * 256
                && answer[1] == function;
            if (valid)
            {
                _packetsReceived++;
            }
            else
            {
                _packetsFailed++;
            }
            OnPacketErrorsUpdated();
            if (!valid)
            {
                return null;
            }
            // Strips the address, the function and the CRC, leaving only the data, so a 6-byte
            // answer gives 2 bytes.
            return answer.Skip(2).Take(answer.Length - 4).ToArray();
        }

        ushort Crc(byte[] bytes, int length)
        {
            // The CRC starts at 0xFFFF and folds in the first length bytes in order.
            ushort crc = 65535;
            for (int i = 0; i < length; i++)
            {
                CalcCRC(crc, bytes[i], out crc);
            }
            return crc;
        }

        /// <summary>One byte's step of the CRC-16/MODBUS.</summary>
        public void CalcCRC(ushort crc, byte data, out ushort result)
        {
            // The byte is XORed into the low bits, then shifted out one bit at a time, with 0xA001
            // XORed in whenever the bit shifted out is set.
            crc ^= data;
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            result = crc;
        }

        /// <summary>The bits of a register, lowest first; -1 gives the system status flags.</summary>
        public short[] ParseBytes(int register)
        {
            // Only the low 16 bits are returned, so a value of 5 gives 1, 0, 1, then zeros.
            int value = RegisterValues[register < 0 ? (int)SettingIdEnum.SystemStatus : register];
            return Enumerable.Range(0, 16).Select(bit => (short)((value >> bit) & 1)).ToArray();
        }

        /// <summary>Seconds as "hh:mm:ss".</summary>
        public string doFormatSecondsToText(int seconds)
        {
            // Hours are not wrapped, so 90000 seconds gives "25:00:00".
            return (seconds / 3600).ToString("00") + ":" + (seconds / 60 % 60).ToString("00") + ":" + (seconds % 60).ToString("00");
        }

        /// <summary>"hh:mm:ss" as seconds.</summary>
        public int doFormatTextToSeconds(string text)
        {
            // Needs three parts: fewer parts throw IndexOutOfRangeException, a part that is not a
            // number throws FormatException, and parts after the third are ignored.
            string[] hms = text.Split(':');
            return int.Parse(hms[0]) * 3600 + int.Parse(hms[1]) * 60 + int.Parse(hms[2]);
        }
    }
}
