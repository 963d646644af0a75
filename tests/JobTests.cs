/*
 * Each test builds a fresh TestApp and connects to a panel of SimulatedPanel.All. It drives the
 * pages by their element names, then checks what the pages show and what the panel holds in its
 * registers, or the files the app wrote under HOME. A dialog's choice is queued with Answer before
 * the tap that raises that dialog. The panel's answers come back on another task, so any result
 * that needs a round trip is awaited with WaitUntil instead of being asserted at once. Panel(0) is
 * the panel the tests expect Connect to link; Job02 reaches the second panel through the scan
 * instead.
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
    /// <summary>One test a job, from the app's start against the simulated panels.</summary>
    public class JobTests
    {
        /// <summary>
        /// Settings, logs and outgoing mail are looked for under Documents/EzConnect in this
        /// folder, so the tests and the app must see the same HOME.
        /// </summary>
        static string Home => Environment.GetEnvironmentVariable("HOME");

        [Fact]
        public void Job01_StartShowsTheTabsWithTheThemeColour()
        {
            var t = new TestApp(tablet: true);
            var tabs = (TabbedPage)t.App.MainPage;
            // Tab titles are read through OnMain, on the main thread. The same order must also
            // appear in the app's [tabs] log line checked below.
            Assert.Equal(new[] { "Connection", "Status", "Pump Status", "Pump", "Level" }, OnMain(() => tabs.Children.Select(c => c.Title).ToArray()));
            Assert.Equal(Color.FromHex("#95C940"), tabs.SelectedTabColor);
            Assert.Contains("[tabs] Connection, Status, Pump Status, Pump, Level", t.Said);
            Assert.Equal(Color.White, t.Tab<StatusPageTablet>().BackgroundColor);
            Assert.Equal(Color.FromHex("#7BA930"), View<Label>(t.Tab<PanelConnectionPage>(), "labelStatusPopup").TextColor);
        }

        [Fact]
        public void Job02_ScanListsPanelsAndConnectsWithTheirPin()
        {
            var t = new TestApp();
            // Picks the second panel of the list and gives a five-digit PIN, which draws the
            // six-digit prompt. The panel compares the whole PIN as an ASCII string with its own,
            // so only the full PIN typed next is expected to verify.
            var scan = t.Pick(1, "12345");
            WaitUntil(() => t.Said.Contains("Please enter 6 digits."));
            Type(scan, "entryPassword", "654321");
            Tap(scan, "buttonEnterPassword");
            WaitUntil(() => !t.ModalOpen);
            var status = t.Tab<StatusPageTablet>();
            // 2002 here and 1001 in Job10 tell the two panels apart by this label.
            WaitUntil(() => Text(status, "labelControlBoardID") == "2002");
            Assert.Equal(PumpConfigurationEnum.Simplex, EzConnectStatus.Instance.EzConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.PumpConfig).Value);
            Assert.Equal(80.0, EzConnectStatus.Instance.EzConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.OpRange).Value);
            Assert.Equal("42.0 in", Text(status, "labelLevelHeight"));
        }

        [Fact]
        public void Job03_ConnectionTabFollowsTheLinkRenamesAndCountsPackets()
        {
            var t = new TestApp();
            t.Connect();
            var page = t.Tab<PanelConnectionPage>();
            // At least four frames must have gone out before the rate is read, so the 100 percent
            // figure rests on real round trips.
            WaitUntil(() => int.Parse(Text(page, "labelPacketsSent")) >= 4);
            Assert.Equal("100", Text(page, "labelPercentSuccess"));
            Assert.False(View<Button>(page, "buttonConnect").IsEnabled);

            Type(page, "entryRenamePanel", "Lift Station 7");
            Answer("Yes");
            Tap(page, "buttonRenamePanel");
            // Single also proves that renaming updates the one stored connection record instead of
            // adding a second one.
            WaitUntil(() => new ConnInfoSQLiteDatabase().GetAllConnInfoSQLite().Single().EnteredDeviceName == "Lift Station 7");

            Tap(page, "buttonDisconnect");
            // A user disconnect goes through DisconnectDeviceAsync, which clears the panel's
            // IsConnected without calling its link-lost callback. The page must still show
            // Disconnected.
            WaitUntil(() => Text(page, "labelConnStatus") == "Disconnected");
            Assert.False(Panel(0).IsConnected);
            Assert.True(View<Button>(page, "buttonConnect").IsEnabled);
        }

        [Fact]
        public void Job04_StatusPageShowsThePanelAndSyncsItsClock()
        {
            var t = new TestApp();
            t.Connect();
            var status = t.Tab<StatusPageTablet>();
            Assert.Equal("1.0.0", Text(status, "labelSoftwareRelease"));
            Assert.Equal("Alarm: 32 in", Text(status, "labelAlarm"));
            Assert.Equal("Lag: 24 in", Text(status, "labelOverride"));
            Assert.False(View<ContentView>(status, "contentViewWarning").IsVisible);

            // In inches the panel reads (420 + 5) / 10 = 42. 420 tenths is also above the
            // 400-tenth limit the panel applies while MaxLevel is 0, and that sets bit 4 of
            // SystemStatus.
            Panel(0).LevelTenths = 420;
            WaitUntil(() => Text(status, "labelLevelHeight") == "42 in" && View<ContentView>(status, "contentViewWarning").IsVisible);
            Assert.Equal("C Level Error", Text(status, "labelWarning"));
            // At 395 the reading is (395 + 5) / 10 = 40 in, and 395 no longer exceeds 400. The
            // over-range bit therefore clears, and a different warning is expected.
            Panel(0).LevelTenths = 395;
            WaitUntil(() => Text(status, "labelWarning") == "Redundant High Float");

            // The panel's clock starts more than a day away from the phone's, so the sync can be
            // seen to move it. The panel keeps only an offset from DateTime.Now, set from the
            // seconds past its epoch that the app writes.
            Assert.True(Math.Abs((Panel(0).Clock - DateTime.Now).TotalDays) > 1);
            Tap(status, "buttonSyncClock");
            // The clock register holds whole seconds, cut down by the int cast, so a small margin
            // is allowed.
            WaitUntil(() => Math.Abs((Panel(0).Clock - DateTime.Now).TotalSeconds) < 5);
            WaitUntil(() => Text(status, "labelPanelTime").StartsWith(DateTime.Now.ToString("yyyy-MM-dd")));

            Tap(status, "buttonDownloadLog");
            // This only checks that the log page opens; Job09 runs the download itself.
            t.Modal<DownloadLogPage>();
        }

        [Fact]
        public void Job05_PumpControlsSetHoaAndEraseAfterYes()
        {
            var t = new TestApp(tablet: true);
            t.Connect();
            var pumps = t.Tab<PumpStatusPage>();
            var status = t.Tab<StatusPageTablet>();
            // Pump 2 is expected to show OFF on both the pump page and the status page after a
            // single write of HOA 0. Pump 1 must keep its 2.
            Answer("Off");
            Tap(pumps, "buttonPump2HOA");
            WaitUntil(() => View<Button>(pumps, "buttonPump2HOA").Text == "OFF" && View<Button>(status, "buttonPump2HOA").Text == "OFF");
            Assert.Equal(0, Panel(0)[Register.Pump2HOA]);
            Assert.Equal(2, Panel(0)[Register.Pump1HOA]);

            Answer("Yes");
            // The panel's Write accepts run minutes and cycle counts only as 0 (max = 0), so
            // erasing is the only write these buttons can make. After No, the cycle count keeps
            // its 120.
            Tap(status, "buttonPump1RunMinutes");
            WaitUntil(() => View<Button>(status, "buttonPump1RunMinutes").Text == "00:00");
            Assert.Equal(0, Panel(0)[Register.Pump1RunMinutes]);
            Answer("No");
            Tap(status, "buttonPump1CycleCount");
            WaitUntil(() => t.Said.Contains("Erase Pump 1 Cycle Count"));
            Assert.Equal(120, Panel(0)[Register.Pump1CycleCount]);
        }

        [Fact]
        public void Job06_PumpSettingsApplyWritesTheChangesAndCancelDropsThem()
        {
            var t = new TestApp();
            t.Connect();
            var pump = t.Tab<PumpSettingsPage>();
            Answer("Timed Dose");
            Tap(pump, "buttonPumpingOperation");
            WaitUntil(() => View<ContentView>(pump, "viewChangesWarning").IsVisible);
            var hours = View<Picker>(pump, "pickerTimedDoseOnIntervalHours");
            // Focus is set through SetValueFromRenderer, the way a renderer would set it, so the
            // focused colour can be checked without a platform view.
            OnMain(() => hours.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true));
            Assert.Equal(Color.FromHex("#95C940"), hours.BackgroundColor);
            Edit(pump, "pickerTimedDoseOnIntervalHours", v => ((Picker)v).SelectedIndex = 1);
            Assert.Equal(Color.FromHex("#F0F0F0"), hours.BackgroundColor);
            Answer("1-2");
            Tap(pump, "buttonPumpingSequence");
            Tap(pump, "buttonApply");
            WaitUntil(() => Panel(0)[Register.Dosing] == 1 && !View<ContentView>(pump, "viewChangesWarning").IsVisible);
            // 3600 + 300 seconds is one hour and five minutes. The panel refuses dose times below
            // 1 or above 99 * 3600 + 59 * 60 + 59 = 359999 seconds with code 3.
            Assert.Equal(3600 + 300, Panel(0)[Register.TimeDoseOnTime]);
            // 1-2 is stored as 2, the top of the 0 to 2 range that Write allows for PumpSequence.
            Assert.Equal(2, Panel(0)[Register.PumpSequence]);
            Assert.Equal("1-2", View<Button>(pump, "buttonPumpingSequence").Text);

            Answer("Simplex");
            Tap(pump, "buttonPumpConfiguration");
            // The Simplex choice is never applied, so Cancel must restore the shown value and the
            // panel must keep its 1.
            Tap(pump, "buttonCancel");
            WaitUntil(() => View<Button>(pump, "buttonPumpConfiguration").Text == "Duplex");
            Assert.Equal(1, Panel(0)[Register.PumpConfig]);

            Answer("Up");
            Tap(pump, "buttonPumpingDirection");
            WaitUntil(() => OnMain(() => ((TabbedPage)t.App.MainPage).CurrentPage.Title) == "Level");
            Assert.Equal("18", View<Entry>(t.Tab<LevelSettingsPage>(), "entryStopSetpoint").Text);
        }

        [Fact]
        public void Job07_LevelSettingsConvertUnitsAndApply()
        {
            var t = new TestApp();
            t.Connect();
            var level = t.Tab<LevelSettingsPage>();
            Answer("Centimeters");
            Tap(level, "buttonLevelUnits");
            // The shown setpoints follow the unit choice at once. SensorUnits on the panel is
            // awaited as 1 only after Apply.
            WaitUntil(() => View<Entry>(level, "entryStopSetpoint").Text == "20");
            Assert.Equal("102", View<Entry>(level, "entryGaugeRange").Text);
            Answer("254");
            Tap(level, "buttonLevelTransducerRange");
            Edit(level, "entryAlarmSetpoint", v => ((Entry)v).Text = "90");
            Tap(level, "buttonApply");
            // The wait also needs the Writing Settings... text gone, so the writes are over before
            // the registers are read.
            WaitUntil(() => Panel(0)[Register.SensorUnits] == 1 && Text(level, "labelChangesWarning") != "Writing Settings..." && !View<ContentView>(level, "viewChangesWarning").IsVisible);
            // With MaxLevel 1, Write checks levels against ToUnits of 1000 tenths. In centimetres
            // that is (int)(1000 * 0.254 + 0.5) = 254, so 102 and 90 pass. With MaxLevel 0 the cap
            // would be (int)(400 * 0.254 + 0.5) = 102.
            Assert.Equal(new[] { 1, 102, 90, 61, 41, 20 }, new[] { Register.MaxLevel, Register.OpRange, Register.AlarmLevel, Register.OverrideLevel, Register.StartLevel, Register.StopLevel }.Select(r => Panel(0)[r]));
            // In centimetres the panel gives (int)(tenths * 0.254 + 0.5), so 38 cm means a level
            // of 148 to 151 tenths of an inch.
            Assert.Equal("38 cm", Text(t.Tab<StatusPageTablet>(), "labelLevelHeight"));
            Assert.Equal("Centimeters", View<Button>(level, "buttonLevelUnits").Text);

            Answer("Inches");
            Tap(level, "buttonLevelUnits");
            // Cancel drops the Inches choice, so the units stay Centimeters and the setpoints keep
            // their centimetre values.
            Tap(level, "buttonCancel");
            WaitUntil(() => View<Button>(level, "buttonLevelUnits").Text == "Centimeters");
            Assert.Equal("20", View<Entry>(level, "entryStopSetpoint").Text);
        }

        [Fact]
        public void Job08_SaveListRenameLoadAndDeleteSettings()
        {
            var t = new TestApp();
            t.Connect();
            var pump = t.Tab<PumpSettingsPage>();
            Tap(pump, "buttonSaveSettings");
            var save = t.Modal<SaveLoadSettingsPage>();
            Type(save, "entryEnterFileName", "Site.json");
            Tap(save, "buttonSaveSettings");
            WaitUntil(() => !t.ModalOpen);
            Tap(pump, "buttonSaveSettings");
            save = t.Modal<SaveLoadSettingsPage>();
            Type(save, "entryEnterFileName", "Site.json");
            Tap(save, "buttonSaveSettings");
            WaitUntil(() => !t.ModalOpen);
            string folder = Path.Combine(Home, "Documents", "EzConnect", "Settings");
            // The second save under the same name gets (1), and each save writes one CLSettings_
            // and one PSettings_ file. Ordinal order puts Site(1) before Site.json because '('
            // sorts before '.'.
            Assert.Equal(new[] { "CLSettings_Site(1).json", "CLSettings_Site.json", "PSettings_Site(1).json", "PSettings_Site.json" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));

            Tap(pump, "buttonSaveSettings");
            save = t.Modal<SaveLoadSettingsPage>();
            // The two saved sets count as 2 although they are four files, one CL and P pair for
            // each.
            Assert.Equal("2", Text(save, "labelNumberOfFiles"));
            Type(save, "entryEnterFileName", "Other.json");
            Answer("Rename", "Yes");
            PickRow(save, 0);
            // Renaming the first row renames both files of its pair, so the count of sets and the
            // four-file total stay the same.
            WaitUntil(() => Text(save, "labelNumberOfFiles") == "2" && File.Exists(Path.Combine(folder, "CLSettings_Other.json")));
            Assert.Equal(4, Directory.GetFiles(folder).Length);
            Assert.True(File.Exists(Path.Combine(folder, "PSettings_Other.json")));
            Tap(save, "buttonBack");
            WaitUntil(() => !t.ModalOpen);

            Answer("Simplex");
            Tap(pump, "buttonPumpConfiguration");
            Tap(pump, "buttonLoadSettings");
            var load = t.Modal<SaveLoadSettingsPage>();
            // Loading the first row replaces the unapplied Simplex with the saved Duplex and
            // raises the changes warning.
            Answer("Load");
            PickRow(load, 0);
            WaitUntil(() => !t.ModalOpen && View<ContentView>(pump, "viewChangesWarning").IsVisible);
            Assert.Equal("Duplex", View<Button>(pump, "buttonPumpConfiguration").Text);

            Tap(pump, "buttonCancel");
            Tap(pump, "buttonLoadSettings");
            load = t.Modal<SaveLoadSettingsPage>();
            Answer("Delete", "Yes");
            PickRow(load, 0);
            // Deleting a set removes both of its files, so four files become two and the count
            // drops to 1.
            WaitUntil(() => Text(load, "labelNumberOfFiles") == "1");
            Assert.Equal(2, Directory.GetFiles(folder).Length);
        }

        [Fact]
        public void Job09_DownloadLogWritesAnEziFileToListRenameEmailAndDelete()
        {
            var t = new TestApp();
            t.Connect();
            var status = t.Tab<StatusPageTablet>();
            Tap(status, "buttonDownloadLog");
            var log = t.Modal<DownloadLogPage>();
            Type(log, "entryEnterFileName", "Station.EZI");
            Tap(log, "buttonDownloadLog");
            string folder = Path.Combine(Home, "Documents", "EzConnect", "Documents");
            WaitUntil(() => Text(log, "labelNumberOfFiles") == "1");
            Assert.Equal(0, Panel(0)[Register.OperatingMode]);
            Assert.False(View<StackLayout>(log, "stackProgress").IsVisible);
            // The expected size works out to 50 + 50 * 43 = 2200 bytes. OperatingMode is expected
            // back at 0 once the download has finished.
            Assert.Equal(50 + 50 * (40 + 3), new System.IO.FileInfo(Path.Combine(folder, "Station.EZI")).Length);

            Type(log, "entryEnterFileName", "Renamed.EZI");
            Answer("Rename", "Yes");
            PickRow(log, 0);
            // The wait needs both the new name present and the old one gone, because a copy would
            // satisfy the first check alone.
            WaitUntil(() => File.Exists(Path.Combine(folder, "Renamed.EZI")) && !File.Exists(Path.Combine(folder, "Station.EZI")));

            Answer("Email");
            PickRow(log, 0);
            string outbox = Path.Combine(Home, "Documents", "EzConnect", "Outbox");
            // Email is expected to leave exactly one .eml file in the Outbox, and that file must
            // name the attached log.
            WaitUntil(() => Directory.Exists(outbox) && Directory.GetFiles(outbox, "*.eml").Length == 1);
            Assert.Contains("Renamed.EZI", File.ReadAllText(Directory.GetFiles(outbox).Single()));

            Answer("Delete", "Yes");
            PickRow(log, 0);
            WaitUntil(() => Text(log, "labelNumberOfFiles") == "0");
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void Job10_SleepDropsTheLinkAndResumeBringsItBack()
        {
            var t = new TestApp();
            t.Connect();
            var page = t.Tab<PanelConnectionPage>();
            OnMain(() => t.App.SendSleep());
            // Sleep must end the link on the panel side as well, which the IsConnected check below
            // confirms.
            WaitUntil(() => Text(page, "labelConnStatus") == "Disconnected");
            Assert.False(Panel(0).IsConnected);
            OnMain(() => t.App.SendResume());
            // Resume must reconnect to the same panel: 1001 is the ID shown for panel 0, not the
            // 2002 of the second panel in Job02.
            WaitUntil(() => Text(page, "labelConnStatus") == "Connected" && Text(t.Tab<StatusPageTablet>(), "labelControlBoardID") == "1001");
            Assert.True(Panel(0).IsConnected);
        }
    }
}
