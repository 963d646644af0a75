// Stand-in for the pump-control panel (a device): a plain simulator behind the Plugin.BLE stand-in.
// It holds its registers (numbered as SettingIdEnum numbers them), a 6-digit PIN, a clock, a level
// and an EEPROM of event and service records, and answers Modbus RTU style frames from that state.
// The panels come from panels.json beside this file, or from the file that EZCONNECT_PANELS names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Plugin.BLE;

namespace EzConnectMobile.Stubs
{
    /// <summary>The registers the panel gives a meaning to, by their SettingIdEnum numbers.</summary>
    public enum Register
    {
        SerialNumber = 1, RevisionNbr = 2,
        Pump1RunMinutes = 4, Pump2RunMinutes = 5, Pump1CycleCount = 6, Pump2CycleCount = 7,
        CLevelFreq = 10, SystemStatus = 14, Pump1Status = 15, Pump2Status = 16, OperatingMode = 17,
        Pump1HOA = 18, Pump2HOA = 19, StopLevel = 20, StartLevel = 21, OverrideLevel = 22, AlarmLevel = 23,
        PumpConfig = 24, Dosing = 25, PumpDirection = 26, PumpSequence = 27,
        TimeDoseOnTime = 28, TimeDoseOffTime = 29, OverrideTDOnTime = 30, OverrideTDOffTime = 31,
        MaxLevel = 32, SensorUnits = 33, CurrentDateTime = 34, OpRange = 66, Count = 70
    }

    public class SimulatedPanel
    {
        public const byte Address = 1;
        public const byte ReadRegisters = 3, WriteRegister = 6, VerifyPin = 0x41, ReadBlock = 0x42;
        static readonly DateTime Epoch = new DateTime(2000, 1, 1);
        static List<SimulatedPanel> _all;

        readonly int[] _registers = new int[(int)Register.Count];
        readonly byte[] _eeprom = Enumerable.Repeat((byte)255, 256 * 512).ToArray();
        readonly string _pin;
        TimeSpan _clockOffset;
        Action _linkLost;
        bool _pinVerified;

        /// <summary>Every panel of the list, loaded once.</summary>
        public static List<SimulatedPanel> All
        {
            get
            {
                if (_all == null)
                {
                    string path = Environment.GetEnvironmentVariable("EZCONNECT_PANELS") ?? Path.Combine(AppContext.BaseDirectory, "panels.json");
                    using (var document = JsonDocument.Parse(File.ReadAllText(path)))
                    {
                        _all = document.RootElement.EnumerateArray().Select(p => new SimulatedPanel(p)).ToList();
                    }
                }
                return _all;
            }
        }

        SimulatedPanel(JsonElement entry)
        {
            Name = entry.GetProperty("name").GetString();
            Id = entry.GetProperty("id").GetGuid();
            _pin = entry.GetProperty("pin").GetString();
            LevelTenths = entry.GetProperty("levelTenths").GetInt32();
            foreach (var register in entry.GetProperty("registers").EnumerateObject())
            {
                _registers[(int)(Register)Enum.Parse(typeof(Register), register.Name)] = register.Value.GetInt32();
            }
            _clockOffset = entry.GetProperty("clock").GetDateTime() - DateTime.Now;
            // Event records an hour apart up to the clock, then service records a day apart.
            int events = entry.GetProperty("eventRecords").GetInt32();
            int services = entry.GetProperty("serviceRecords").GetInt32();
            for (int i = 0; i < events; i++)
            {
                var record = new byte[28];
                record[0] = (byte)(i % 3 == 0 ? 1 : 0);
                record[1] = (byte)(i % 4 + 1);
                record[2] = (byte)(LevelTenths >> 8);
                record[3] = (byte)LevelTenths;
                record[11] = (byte)i;
                record[13] = (byte)i;
                Array.Copy(record, 0, _eeprom, i * 32, 28);
                PutDate(i * 32 + 28, Clock.AddHours(i - events));
            }
            for (int i = 0; i < services; i++)
            {
                PutDate(255 * 512 + i * 4, Clock.AddDays(i - services));
            }
            Device = new PanelDevice(this);
        }

        public string Name { get; }
        public Guid Id { get; }
        public Plugin.BLE.Abstractions.Contracts.IDevice Device { get; }
        public bool IsConnected { get; private set; }
        /// <summary>The level the transducer reads, in tenths of an inch.</summary>
        public int LevelTenths { get; set; }
        public DateTime Clock => DateTime.Now + _clockOffset;

        /// <summary>A register as a read gives it, status, level, pumps and clock included.</summary>
        public int this[Register register]
        {
            get
            {
                lock (_registers)
                {
                    Refresh();
                    return _registers[(int)register];
                }
            }
        }

        public void Connect(Action linkLost)
        {
            _linkLost = linkLost;
            _pinVerified = false;
            IsConnected = true;
        }

        public void Disconnect()
        {
            IsConnected = false;
        }

        /// <summary>The panel drops the link, as when it goes out of range.</summary>
        public void DropLink()
        {
            IsConnected = false;
            _linkLost?.Invoke();
        }

        /// <summary>The answer to one frame; null where the panel stays silent.</summary>
        public byte[] Answer(byte[] frame)
        {
            if (!IsConnected || frame.Length < 4 || frame[0] != Address || Crc(frame, frame.Length - 2) != frame[frame.Length - 2] + frame[frame.Length - 1] * 256)
            {
                return null;
            }
            byte function = frame[1];
            var data = frame.Skip(2).Take(frame.Length - 4).ToArray();
            lock (_registers)
            {
                if (function == VerifyPin)
                {
                    _pinVerified = Encoding.ASCII.GetString(data) == _pin;
                    return Reply(function, (byte)(_pinVerified ? 1 : 0));
                }
                if (!_pinVerified)
                {
                    // Standard Modbus has no PIN step. Here exception code 1, which Modbus gives
                    // for an illegal function, also refuses every function except VerifyPin until
                    // the PIN has been verified.
                    return Reply((byte)(function | 0x80), 1);
                }
                Refresh();
                if (function == ReadRegisters && data.Length == 4)
                {
                    int start = data[0] * 256 + data[1], count = data[2] * 256 + data[3];
                    if (start + count > _registers.Length)
                    {
                        return Reply((byte)(function | 0x80), 2);
                    }
                    // A standard Modbus read-holding-registers reply starts with a byte count and
                    // gives each register as two bytes. This reply has no byte count and gives
                    // each register as four big-endian bytes.
                    return Reply(function, _registers.Skip(start).Take(count).SelectMany(BigEndian).ToArray());
                }
                if (function == WriteRegister && data.Length == 6)
                {
                    var register = (Register)(data[0] * 256 + data[1]);
                    // Standard Modbus function 6 carries a 16-bit value in four data bytes. Here
                    // the value is 32 bits, so a valid write has six data bytes, and the echo
                    // reply repeats all six.
                    int value = (data[2] << 24) | (data[3] << 16) | (data[4] << 8) | data[5];
                    byte refusal = Write(register, value);
                    return refusal == 0 ? Reply(function, data) : Reply((byte)(function | 0x80), refusal);
                }
                if (function == ReadBlock && data.Length == 1)
                {
                    return Reply(function, _eeprom.Skip(data[0] * 512).Take(512).ToArray());
                }
                return Reply((byte)(function | 0x80), 1);
            }
        }

        /// <summary>0 where the value is taken, else the Modbus exception code: 2 no such writable register, 3 value out of range.</summary>
        byte Write(Register register, int value)
        {
            int max;
            switch (register)
            {
                case Register.Pump1RunMinutes: case Register.Pump2RunMinutes:
                case Register.Pump1CycleCount: case Register.Pump2CycleCount:
                    max = 0; break;
                case Register.OperatingMode: case Register.PumpConfig: case Register.Dosing:
                case Register.PumpDirection: case Register.MaxLevel:
                    max = 1; break;
                case Register.Pump1HOA: case Register.Pump2HOA: case Register.PumpSequence: case Register.SensorUnits:
                    max = 2; break;
                case Register.TimeDoseOnTime: case Register.TimeDoseOffTime:
                case Register.OverrideTDOnTime: case Register.OverrideTDOffTime:
                    if (value < 1) return 3;
                    max = 99 * 3600 + 59 * 60 + 59; break;
                case Register.StopLevel: case Register.StartLevel: case Register.OverrideLevel:
                case Register.AlarmLevel: case Register.OpRange:
                    if (value < 1) return 3;
                    max = ToUnits(_registers[(int)Register.MaxLevel] == 0 ? 400 : 1000); break;
                case Register.CurrentDateTime:
                    _clockOffset = Epoch.AddSeconds(value) - DateTime.Now;
                    return 0;
                default:
                    return 2;
            }
            if (value < 0 || value > max)
            {
                return 3;
            }
            _registers[(int)register] = value;
            return 0;
        }

        /// <summary>Sets the measured registers from the level, the setpoints and the clock.</summary>
        void Refresh()
        {
            int level = ToUnits(LevelTenths);
            bool down = _registers[(int)Register.PumpDirection] == 0;
            Func<Register, bool> reached = r => down ? level >= _registers[(int)r] : level <= _registers[(int)r];
            bool overridden = reached(Register.OverrideLevel);
            _registers[(int)Register.CLevelFreq] = level;
            _registers[(int)Register.SystemStatus] = (overridden ? 1 << 2 : 0)
                | (reached(Register.AlarmLevel) ? 1 << 3 : 0)
                | (LevelTenths > (_registers[(int)Register.MaxLevel] == 0 ? 400 : 1000) ? 1 << 4 : 0)
                | (level >= _registers[(int)Register.OpRange] ? 1 << 6 : 0);
            _registers[(int)Register.Pump1Status] = Running(Register.Pump1HOA, reached(Register.StartLevel));
            _registers[(int)Register.Pump2Status] = _registers[(int)Register.PumpConfig] == 1 ? Running(Register.Pump2HOA, overridden) : 0;
            _registers[(int)Register.CurrentDateTime] = (int)(Clock - Epoch).TotalSeconds;
        }

        int Running(Register hoa, bool demand) => _registers[(int)hoa] == 1 || (_registers[(int)hoa] == 2 && demand) ? 1 : 0;

        int ToUnits(int tenths)
        {
            switch (_registers[(int)Register.SensorUnits])
            {
                case 1: return (int)(tenths * 0.254 + 0.5);
                case 2: return tenths;
                default: return (tenths + 5) / 10;
            }
        }

        /// <summary>A record's date: (year - 2000) * 1024 + day * 32 + hour, then month * 4096 + minute * 64 + second.</summary>
        void PutDate(int index, DateTime date)
        {
            int ydh = (date.Year - 2000) * 1024 + date.Day * 32 + date.Hour;
            int mms = date.Month * 4096 + date.Minute * 64 + date.Second;
            _eeprom[index] = (byte)(ydh >> 8);
            _eeprom[index + 1] = (byte)ydh;
            _eeprom[index + 2] = (byte)(mms >> 8);
            _eeprom[index + 3] = (byte)mms;
        }

        static IEnumerable<byte> BigEndian(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };

        static byte[] Reply(byte function, params byte[] data)
        {
            var frame = new byte[data.Length + 4];
            frame[0] = Address;
            frame[1] = function;
            data.CopyTo(frame, 2);
            int crc = Crc(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            return frame;
        }

        /// <summary>CRC-16/MODBUS of the first length bytes.</summary>
        static int Crc(byte[] bytes, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
                }
            }
            return crc;
        }
    }
}
