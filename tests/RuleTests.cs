/*
 * These tests check the rules the app's jobs depend on: unit conversion, label and default changes
 * in the shared EzConnectStatus singleton, how SettingItem displays values, and whole flows driven
 * through TestApp against simulated panels. The rule tests change EzConnectStatus.Instance
 * directly, and each step sees the state left by the step before it. The flow tests open pages,
 * edit entries, tap buttons, queue answers to prompts, and use WaitUntil to poll page views, panel
 * registers, the SQLite connection table, written files and printed alerts until the expected
 * result appears.
 */
using System;
using System.IO;
using System.Linq;
using EzConnectMobile.Stubs;
using EzConnectMobileForms;
using Xamarin.Forms;
using Xunit;
using static EzConnectMobile.Tests.TestApp;

namespace EzConnectMobile.Tests
{
    /// <summary>The rules and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void UnitConversionsRoundCentimetresAndKeepTenths()
        {
            // 100 cm divided by 2.54 is 39.37, which rounds to the whole number "39", and the call
            // returns true.
            string text = "100";
            Assert.True(EnumHelper.ConvertUnits(ref text, UnitsOfMeasureEnum.Centimeters, UnitsOfMeasureEnum.Inches));
            Assert.Equal("39", text);
            text = "40";
            // 40 in times 2.54 is 101.6, which rounds to "102".
            EnumHelper.ConvertUnits(ref text, UnitsOfMeasureEnum.Inches, UnitsOfMeasureEnum.Centimeters);
            Assert.Equal("102", text);
            text = "12";
            // Going from inches to tenths keeps the value and adds one decimal place.
            EnumHelper.ConvertUnits(ref text, UnitsOfMeasureEnum.Inches, UnitsOfMeasureEnum.TenthsOfInches);
            Assert.Equal("12.0", text);
            text = "20";
            // 20 cm divided by 2.54 is 7.87, which shows as "7.9" in tenths.
            EnumHelper.ConvertUnits(ref text, UnitsOfMeasureEnum.Centimeters, UnitsOfMeasureEnum.TenthsOfInches);
            Assert.Equal("7.9", text);
            Assert.Equal(12.7, EnumHelper.ConvertToInchesFromUnits(12.7, UnitsOfMeasureEnum.TenthsOfInches));
            text = "0";
            // A zero value returns false and leaves the text as it was.
            Assert.False(EnumHelper.ConvertUnits(ref text, UnitsOfMeasureEnum.Inches, UnitsOfMeasureEnum.Centimeters));
            Assert.Equal("0", text);
            // LT_100 shown in centimetres is 100 × 2.54 = "254".
            Assert.Equal("254", EnumHelper.ParseLevelTransmitterStringFromEnum(LevelTransmitterEnum.LT_100, UnitsOfMeasureEnum.Centimeters));
            Assert.Equal(40, EnumHelper.ParseLevelTransmitterFromEnum(LevelTransmitterEnum.LT_40));
        }

        [Fact]
        public void DirectionChangeSetsDefaultsAndLabelsFollowTheMode()
        {
            // The singleton starts with these labels until a pumping direction is chosen.
            var status = EzConnectStatus.Instance;
            Assert.Equal(new[] { "Redundant Off", "Timer Enable", "Timer Override", "Alarm" }, Labels(status));

            status.PumpDirectionChanged(PumpingDirectionEnum.Up);
            // Only the level settings from the fourth one onward are checked. They pass through
            // Convert.ToInt32, so the numeric type they are stored as does not matter here.
            Assert.Equal(new object[] { 8, 6, 12, 18 }, status.CLevelSettings.Skip(3).Select(s => (object)Convert.ToInt32(s.Value)));
            Assert.Equal(new object[] { PumpingOperationEnum.Demand, PumpConfigurationEnum.Duplex, PumpingDirectionEnum.Up, PumpSequenceEnum.Alternate, "00:02:00" },
                status.PumpSettings.Take(5).Select(s => s.Value));
            Assert.Equal(new[] { "Stop", "Lead", "Lag", "Alarm" }, Labels(status));
            // The configuration is set directly, without calling PumpDirectionChanged, so the
            // labels must be read from the current configuration each time.
            status.PumpSettings[(int)PumpSettingsEnum.PumpConfig].Value = PumpConfigurationEnum.Simplex;
            Assert.Equal(new[] { "Stop", "Start", " ", "Alarm" }, Labels(status));
            // OpRange is not one of the four setpoints, and it gets no label.
            Assert.Null(status.GetModifiedLabel(SettingIdEnum.OpRange));

            // The sensor units are switched to centimetres before the Down change. The values that
            // follow are compared as doubles, not as converted integers.
            status.EzConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.SensorUnits).Value = UnitsOfMeasureEnum.Centimeters;
            status.PumpDirectionChanged(PumpingDirectionEnum.Down);
            Assert.Equal(new object[] { 56.0, 61.0, 46.0, 30.0 }, status.CLevelSettings.Skip(3).Select(s => s.Value));
        }

        static string[] Labels(EzConnectStatus status)
            => new[] { SettingIdEnum.StopLevel, SettingIdEnum.StartLevel, SettingIdEnum.OverrideLevel, SettingIdEnum.AlarmLevel }.Select(status.GetModifiedLabel).ToArray();

        [Fact]
        public void StringValueFollowsTheSettingType()
        {
            // This builds an item with the given type, value and units and returns its displayed
            // text.
            string Show(SettingTypeEnum type, object value, UnitsOfMeasureEnum units = UnitsOfMeasureEnum.Inches)
                => new SettingItem { SettingItemType = type, Value = value, Units = units }.StringValue;

            Assert.Equal("12", Show(SettingTypeEnum.SensorNumber, 12));
            // After the shared sensor units become tenths and SettingsUpdated runs, the same item
            // (its own Units still Inches) shows "12.0". So the format follows the shared setting.
            EzConnectStatus.Instance.EzConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.SensorUnits).Value = UnitsOfMeasureEnum.TenthsOfInches;
            EzConnectStatus.Instance.SettingsUpdated();
            Assert.Equal("12.0", Show(SettingTypeEnum.SensorNumber, 12));
            Assert.Equal("IDLE", Show(SettingTypeEnum.PumpStatus, PumpStatusEnum.Idle));
            Assert.Equal("1.05", Show(SettingTypeEnum.Text, "1.05"));
            Assert.Equal("RUNNING", Show(SettingTypeEnum.PumpStatus, PumpStatusEnum.Running));
            // The plain integers 0 and 2 display like the matching enum values, and the
            // out-of-range -1 falls through to "AUTO".
            Assert.Equal(new[] { "OFF", "HAND", "AUTO", "AUTO" }, new object[] { 0, PumpHoaEnum.Hand, 2, -1 }.Select(v => Show(SettingTypeEnum.HoaState, v)));
            Assert.Equal("Timed Dose", Show(SettingTypeEnum.PumpingOperation, PumpingOperationEnum.Timed));
            Assert.Equal("2-1", Show(SettingTypeEnum.PumpSequence, PumpSequenceEnum.TwoAndOne));
            Assert.Equal("Tenths Of Inches", Show(SettingTypeEnum.SensorUnits, UnitsOfMeasureEnum.TenthsOfInches));
            Assert.Equal("254", Show(SettingTypeEnum.LevelTransmitter, LevelTransmitterEnum.LT_100, UnitsOfMeasureEnum.Centimeters));
            Assert.Equal("00:02:00", Show(SettingTypeEnum.PumpRunTimeEdit, "00:02:00"));
            // A string where the type expects an enum shows as empty, and so does a null value.
            Assert.Equal("", Show(SettingTypeEnum.PumpConfiguration, "Duplex"));
            Assert.Equal("", Show(SettingTypeEnum.SensorUnits, null));
            Assert.Equal("0", EzConnectStatus.Instance.BlueToothStatus[0].StringValue);
        }

        [Fact]
        public void LevelSetpointsClampToTheirChainInEitherDirectionAndSimplexHidesOverride()
        {
            var t = new TestApp();
            t.Connect();
            var level = t.Tab<LevelSettingsPage>();
            // A stop of 30 is clamped down to 15.
            Edit(level, "entryStopSetpoint", v => ((Entry)v).Text = "30");
            WaitUntil(() => View<Entry>(level, "entryStopSetpoint").Text == "15");
            // A start of 2 is raised to 16, one above the stop.
            Edit(level, "entryStartSetpoint", v => ((Entry)v).Text = "2");
            WaitUntil(() => View<Entry>(level, "entryStartSetpoint").Text == "16");
            Edit(level, "entryOverrideSetpoint", v => ((Entry)v).Text = "50");
            WaitUntil(() => View<Entry>(level, "entryOverrideSetpoint").Text == "39");
            // The label shows the range now allowed, which is one above the new start up to 39.
            Assert.Equal("Lag Setpoint (17-39)", Text(level, "labelOverrideSetpoint"));

            var pump = t.Tab<PumpSettingsPage>();
            // The answer is queued before the tap so the action sheet the button opens can take
            // it.
            Answer("Up");
            Tap(pump, "buttonPumpingDirection");
            // The level page picks up the pump page's direction change, and the stop becomes 18.
            WaitUntil(() => View<Entry>(level, "entryStopSetpoint").Text == "18");
            Edit(level, "entryStopSetpoint", v => ((Entry)v).Text = "5");
            // In Up mode the chain is reversed, so a stop of 5 is raised to 13.
            WaitUntil(() => View<Entry>(level, "entryStopSetpoint").Text == "13");
            Assert.True(View<StackLayout>(level, "stackOverrideSetpoint").IsVisible);

            Answer("Simplex");
            Tap(pump, "buttonPumpConfiguration");
            WaitUntil(() => !View<StackLayout>(level, "stackOverrideSetpoint").IsVisible);
            // With Simplex the start range widens to 7-39 because the override setpoint is no
            // longer in the chain.
            Assert.Equal("Start Setpoint (7-39)", Text(level, "labelStartSetpoint"));
        }

        [Fact]
        public void LogHeaderAndRecordsCarryTheSettingsDatesAndCrc()
        {
            var t = new TestApp();
            // This connects to the second simulated panel with its own PIN.
            t.Connect(1, "654321");
            Tap(t.Tab<StatusPageTablet>(), "buttonDownloadLog");
            var log = t.Modal<DownloadLogPage>();
            Type(log, "entryEnterFileName", "Tenths.EZI");
            Tap(log, "buttonDownloadLog");
            WaitUntil(() => Text(log, "labelNumberOfFiles") == "1");
            // The file is written under the HOME folder that TestApp creates for each run.
            byte[] file = File.ReadAllBytes(Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Documents", "EzConnect", "Documents", "Tenths.EZI"));
            // The file holds a 50-byte header starting "@EZI" followed by six 50-byte records.
            Assert.Equal(50 * 7, file.Length);
            Assert.Equal("@EZI", System.Text.Encoding.ASCII.GetString(file, 0, 4));
            Assert.Equal(new byte[] { 0, 0, 7, 210 }, file.Skip(4).Take(4));
            Assert.Equal(new byte[] { 0, 200, 1, 44, 1, 244, 1, 194 }, file.Skip(15).Take(8));
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 120, 0, 0, 14, 16 }, file.Skip(23).Take(10));
            Assert.Equal(new byte[] { 3, 232, 2, 0, 1 }, file.Skip(38).Take(5));

            DateTime first = Panel(1).Clock.AddHours(-5);
            // Each record ends with a CRC-16/Modbus over its first 48 bytes (start value 0xFFFF,
            // reflected polynomial 0xA001), stored with the high byte first in bytes 48 and 49.
            for (int record = 1; record < 7; record++)
            {
                var bytes = file.Skip(record * 50).Take(50).ToArray();
                int crc = 0xFFFF;
                foreach (byte b in bytes.Take(48))
                {
                    crc ^= b;
                    for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
                }
                Assert.Equal(crc, bytes[48] * 256 + bytes[49]);
            }
            var event1 = file.Skip(50).ToArray();
            // The event time is packed into two big-endian 16-bit words at bytes 44-47.
            int ydh = event1[44] * 256 + event1[45], mms = event1[46] * 256 + event1[47];
            // Going by these shifts, ydh holds the year after 2000 in bits 0-5, the day in bits
            // 6-10 and the hour from bit 11. mms holds the month in bits 0-3, the minute in bits
            // 4-9 and the seconds from bit 10.
            var date = new DateTime(2000 + (ydh & 63), mms & 15, (ydh >> 6) & 31, ydh >> 11, (mms >> 4) & 63, mms >> 10);
            // The first event must fall within a minute of the panel clock minus five hours.
            Assert.True(Math.Abs((date - first).TotalSeconds) < 60);
            // Byte 0 must be 1, and bytes 12-13 must hold 420 with the high byte first.
            Assert.Equal(new byte[] { 1, 420 >> 8, 420 & 255 }, new[] { event1[0], event1[12], event1[13] });
            Assert.Equal(25, file[6 * 50 + 43]);
        }

        [Fact]
        public void WritesUseThePanelsEncodingAndTimersReadBothWays()
        {
            var t = new TestApp();
            t.Connect(1, "654321");
            var comm = t.App._CommManager;
            // 99×3600 + 59×60 + 59 = 359999, the largest time this format can show.
            Assert.Equal("99:59:59", comm.doFormatSecondsToText(359999));
            // 3600 + 2×60 + 3 = 3723.
            Assert.Equal(3723, comm.doFormatTextToSeconds("01:02:03"));

            var level = t.Tab<LevelSettingsPage>();
            // Panel 1 uses tenths, so the stop setpoint shows one decimal place.
            Assert.Equal("20.0", View<Entry>(level, "entryStopSetpoint").Text);
            Edit(level, "entryStopSetpoint", v => ((Entry)v).Text = "21.5");
            var pump = t.Tab<PumpSettingsPage>();
            Edit(pump, "pickerTimedDoseOnIntervalSeconds", v => ((Picker)v).SelectedIndex = 30);
            // Tapping Apply on the level page also sends the picker change made on the pump page.
            Tap(level, "buttonApply");
            // 21.5 is written as 215, ten times the shown value.
            WaitUntil(() => Panel(1)[Register.StopLevel] == 215);
            WaitUntil(() => Panel(1)[Register.TimeDoseOnTime] == 150);
            // After the write, the setting reads back as the double 21.5.
            WaitUntil(() => 21.5.Equals(EzConnectStatus.Instance.EzConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.StopLevel).Value));
            WaitUntil(() => View<Entry>(level, "entryStopSetpoint").Text == "21.5");
        }

        [Fact]
        public void WrongPinIsForgottenAndTheVerifiedPinIsStoredAndReused()
        {
            var t = new TestApp();
            // A wrong PIN leads to an alert, leaves the panel disconnected, and keeps the PIN
            // entry open.
            var scan = t.Pick(0, "000000");
            WaitUntil(() => t.Said.Contains("Incorrect number sequence."));
            Assert.False(Panel(0).IsConnected);
            Assert.True(View<Entry>(scan, "entryPassword").IsEnabled);
            var row = new ConnInfoSQLiteDatabase().GetAllConnInfoSQLite().Single();
            // The rejected PIN is not stored, and the row stays unverified.
            Assert.Equal((null, false), (row.Password, row.PasswordVerified));

            Tap(scan, "buttonScanAll");
            var list = View<ListView>(scan, "listView");
            WaitUntil(() => ((System.Collections.IList)list.ItemsSource).Count == 2);
            var found = OnMain(() => ((System.Collections.IEnumerable)list.ItemsSource).Cast<ConnectionInfo>().ToList());
            // The stored panel is listed as Favorite, and the new one has the zero state.
            Assert.Equal(new[] { StoredConnectionState.Favorite, 0 }, found.Select(c => c.StoredConnectionState));

            OnMain(() => list.SelectedItem = found[0]);
            Type(scan, "entryPassword", "123456");
            Tap(scan, "buttonEnterPassword");
            WaitUntil(() => !t.ModalOpen);
            row = new ConnInfoSQLiteDatabase().GetAllConnInfoSQLite().Single();
            // A PIN the panel accepts is saved and marked as verified.
            Assert.Equal(("123456", true), (row.Password, row.PasswordVerified));

            Tap(t.Tab<PanelConnectionPage>(), "buttonDisconnect");
            WaitUntil(() => !Panel(0).IsConnected);
            // No PIN is given this time. The stored verified PIN makes the row Authorized, and it
            // connects on its own.
            scan = t.Pick(0);
            Assert.Equal(StoredConnectionState.Authorized, OnMain(() => ((ConnectionInfo)((System.Collections.IList)View<ListView>(scan, "listView").ItemsSource)[0]).StoredConnectionState));
            WaitUntil(() => !t.ModalOpen && Panel(0).IsConnected);
        }

        [Fact]
        public void ScanThatFindsNothingAlertsAndCloses()
        {
            // An empty panel list, written to the file the app reads, makes the scan find nothing.
            var t = new TestApp(panels: "[]");
            Tap(t.Tab<PanelConnectionPage>(), "buttonConnect");
            t.Modal<ScanForDevicesPage>();
            // The wait is 15 seconds because the alert comes only after the scan runs out.
            WaitUntil(() => t.Said.Contains("No panels detected."), 15);
            WaitUntil(() => !t.ModalOpen);
        }

        [Fact]
        public void RefusedWriteAlertsAndCountsAsFailed()
        {
            var t = new TestApp();
            t.Connect();
            var level = t.Tab<LevelSettingsPage>();
            // The panel refuses a gauge range of 0.
            Edit(level, "entryGaugeRange", v => ((Entry)v).Text = "0");
            Tap(level, "buttonApply");
            WaitUntil(() => t.Said.Contains("Error Writing Settings"));
            // The register keeps 40, the failed packet count goes up, and the entry returns to the
            // panel's value.
            Assert.Equal(40, Panel(0)[Register.OpRange]);
            Assert.NotEqual("0", Text(t.Tab<PanelConnectionPage>(), "labelPacketsFailed"));
            WaitUntil(() => View<Entry>(level, "entryGaugeRange").Text == "40");
        }

        [Fact]
        public void DroppedLinkAlertsCommunicationError()
        {
            var t = new TestApp();
            t.Connect();
            Panel(0).DropLink();
            // When the link drops, the app shows this alert and the connection tab changes to
            // Disconnected.
            WaitUntil(() => t.Said.Contains("Error, Disconnected!: Communication_Error"));
            WaitUntil(() => Text(t.Tab<PanelConnectionPage>(), "labelConnStatus") == "Disconnected");
            Assert.False(t.App._CommManager.IsConnected());
        }

        [Fact]
        public void SavedSettingsLoadBackWithTheirTypes()
        {
            var t = new TestApp();
            t.Connect(1, "654321");
            // This snapshots the pump and level values before saving.
            var before = EzConnectStatus.Instance.PumpSettings.Concat(EzConnectStatus.Instance.CLevelSettings).Select(s => s.Value).ToList();
            var pump = t.Tab<PumpSettingsPage>();
            Tap(pump, "buttonSaveSettings");
            Tap(t.Modal<SaveLoadSettingsPage>(), "buttonSaveSettings");
            WaitUntil(() => !t.ModalOpen);
            Tap(pump, "buttonLoadSettings");
            var load = t.Modal<SaveLoadSettingsPage>();
            // The Load answer is queued so that the prompt shown when the saved row is picked
            // confirms the load.
            Answer("Load");
            PickRow(load, 0);
            WaitUntil(() => !t.ModalOpen);
            var after = EzConnectStatus.Instance.PumpSettings.Concat(EzConnectStatus.Instance.CLevelSettings).Select(s => s.Value).ToList();
            // The runtime types are compared first, so a value that comes back as a string or a
            // different number type fails even if it looks the same.
            Assert.Equal(before.Select(v => v.GetType()), after.Select(v => v.GetType()));
            Assert.Equal(before, after);
            Assert.Equal("Timed Dose", View<Button>(pump, "buttonPumpingOperation").Text);
            Assert.Equal("20.0", View<Entry>(t.Tab<LevelSettingsPage>(), "entryStopSetpoint").Text);
        }
    }
}
