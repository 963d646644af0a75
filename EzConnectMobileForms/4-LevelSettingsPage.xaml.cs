/*
 * Shows and edits the level-sensing settings held in the shared `EzConnectStatus.Instance` store.
 * Edits happen only while a connected state is reported. Each edit writes its value straight into
 * `CLevelSettings` and calls `OnNeedToApplySettings(true)`. The page redraws from the store
 * whenever status, pending-change or connection events arrive. `RefreshSettings` clamps the
 * override, start and stop setpoints into an ordered chain chosen by pump direction, writes the
 * clamped values back and rebuilds the range labels. The `OverStartStopChanged` field carries
 * which setpoint was last edited from an unfocus handler to the next `RefreshSettings` call, which
 * then clears it.
 */
using System;
using System.Diagnostics;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EzConnectMobileForms
{
    public partial class LevelSettingsPage : ContentPage
    {
        /// <summary>
        /// Kept for its `_CommManager` connection events and handed to the buttons view model.
        /// </summary>
        private App _app;
        /// <summary>
        /// Units in force before the latest change; `RefreshUnits` converts stored level values
        /// from these units to the current ones, then overwrites this field with the current units.
        /// </summary>
        private UnitsOfMeasureEnum previousUnits;
        /// <summary>
        /// Holds the `LevelSettingsEnum` index of the setpoint edited most recently (override,
        /// start or stop), or 0 when none is pending. `RefreshSettings` applies a setpoint's
        /// lower-floor clamp only when this matches that setpoint, and resets it to 0 at the end.
        /// </summary>
        private int OverStartStopChanged = 0;

        /// <summary>
        /// Builds the page and binds the button view model. Controls start disabled, so nothing is
        /// editable until `OnConnectionStateChanged` reports a connected state.
        /// </summary>
        public LevelSettingsPage(App app)
        {
            InitializeComponent();

            _app = app;
            BindingContext = new SettingsPageButtonsViewModel(_app, this);

            // Disabled before the event subscriptions below, so the first connected-state event is
            // what turns editing on.
            EnableButtonsEntries(false);

            // subscribe to events indicating changes in connectivity and bluetooth packet status
            EzConnectStatus.Instance.StatusChanged += OnPacketStatusChanged;
            EzConnectStatus.Instance.NeedToApplySettings += OnNeedToApplySettings;
            _app._CommManager.ConnectionStateChanged += OnConnectionStateChanged;
        }
        /// <summary>
        /// Splits the width between paired buttons and sizes the setpoint labels by orientation and
        /// width.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Two buttons share one row, so each gets half the width left after padding and
            // spacing. Example: width 400, padding 10 + 10, spacing 20 gives (400 − 40) / 2 = 180
            // each.
            double newWidth = (width - (stackCancelApply.Padding.Left + stackCancelApply.Padding.Right + stackCancelApply.Spacing)) / 2;
            buttonCancel.WidthRequest = newWidth;
            buttonApply.WidthRequest = newWidth;
            buttonLoadSettings.WidthRequest = newWidth;
            buttonSaveSettings.WidthRequest = newWidth;

            // In landscape, widths up to 414 pin the labels at 150 so they share the row with
            // their controls. Wider landscape and all portrait layouts give the labels the full
            // width.
            if (width > height)
            {
                if (width <= 414)
                {
                    labelLevelTransducerRange.WidthRequest = 150;
                    labelGaugeRange.WidthRequest = 150;
                    labelAlarmSetpoint.WidthRequest = 150;
                    labelOverrideSetpoint.WidthRequest = 150;
                    labelStartSetpoint.WidthRequest = 150;
                    labelStopSetpoint.WidthRequest = 150;
                }
                else
                {
                    labelLevelTransducerRange.WidthRequest = width;
                    labelGaugeRange.WidthRequest = width;
                    labelAlarmSetpoint.WidthRequest = width;
                    labelOverrideSetpoint.WidthRequest = width;
                    labelStartSetpoint.WidthRequest = width;
                    labelStopSetpoint.WidthRequest = width;
                }
            }
            else
            {
                labelLevelTransducerRange.WidthRequest = width;
                labelGaugeRange.WidthRequest = width;
                labelAlarmSetpoint.WidthRequest = width;
                labelOverrideSetpoint.WidthRequest = width;
                labelStartSetpoint.WidthRequest = width;
                labelStopSetpoint.WidthRequest = width;
            }
        }
        private void OnPacketStatusChanged(Object sender, EventArgs e)
        {
            // on bluetooth packet status change, refresh the displayed settings
            RefreshSettings();
        }
        /// <summary>
        /// Exactly one of the two button rows is visible at a time: cancel/apply while changes are
        /// pending, load/save otherwise. It then refreshes so the clamped values and labels match
        /// the store.
        /// </summary>
        private void OnNeedToApplySettings(Object sender, ApplySettingsEventArgs e)
        {
            // determine if there are settings changes pending
            if (e.needToApplySettingsFlag == true)
            {
                // display view showing pending changes
                viewChangesWarning.IsVisible = true;
                stackLoadSaveSettings.IsVisible = false;
                stackCancelApply.IsVisible = true;
            }
            else
            {
                // hide view showing pending changes
                viewChangesWarning.IsVisible = false;
                stackLoadSaveSettings.IsVisible = true;
                stackCancelApply.IsVisible = false;
            }
            RefreshSettings();
        }
        /// <summary>
        /// Runs its work on the main thread because every branch touches UI controls.
        /// </summary>
        private void OnConnectionStateChanged(Object sender, ConnectionStateEventArgs e)
        {
            // on connection state change, determine state and respond accordingly
            Device.BeginInvokeOnMainThread(() =>
            {
                switch (e.connectionState)
                {
                    // All three connected states share one branch. It restores the warning text
                    // and colour, because the writing and loading states below replace both.
                    case ConnectionState.Connected:
                    case ConnectionState.ConnectedPasswordVerified:
                    case ConnectionState.ConnectedLoadingDataSuccessful:
                        // once connected and settings are loaded, display the settings
                        viewChangesWarning.IsVisible = false;
                        labelChangesWarning.Text = "Settings changes must be applied for them to take effect.";
                        viewChangesWarning.BackgroundColor = Color.Red;
                        stackLoadSaveSettings.IsVisible = true;
                        stackCancelApply.IsVisible = false;
                        EnableButtonsEntries(true);
                        RefreshSettings();
                        StatusPopup.IsVisible = false;
                        break;

                    // Connecting also blanks the fields to placeholders, so stale values from an
                    // earlier session are not shown.
                    case ConnectionState.Connecting:
                        // while connecting, disable buttons and display a popup indicating current state
                        EnableButtonsEntries(false);
                        ResetButtonsAndLabels();
                        labelStatusPopup.Text = "Connecting...";
                        StatusPopup.IsVisible = true;
                        break;
                    case ConnectionState.ConnectedWritingData:
                        // while writing data, disable buttons and display a popup indicating current state
                        viewChangesWarning.IsVisible = true;
                        labelChangesWarning.Text = "Writing Settings...";
                        viewChangesWarning.BackgroundColor = Color.FromHex("FF9900");
                        EnableButtonsEntries(false);
                        labelStatusPopup.Text = "Data Activity...";
                        StatusPopup.IsVisible = true;
                        break;
                    case ConnectionState.ConnectedLoadingData:
                        // while loading data, disable buttons and display a popup indicating current state
                        viewChangesWarning.IsVisible = true;
                        labelChangesWarning.Text = "Loading Settings...";
                        viewChangesWarning.BackgroundColor = Color.FromHex("FF9900");
                        EnableButtonsEntries(false);
                        labelStatusPopup.Text = "Data Activity...";
                        StatusPopup.IsVisible = true;
                        break;
                    // Any state not listed above disables editing, blanks the fields and hides the
                    // popup.
                    default:
                        EnableButtonsEntries(false);
                        ResetButtonsAndLabels();
                        StatusPopup.IsVisible = false;
                        break;
                }
            });
        }
        /// <summary>
        /// Lets the user pick level units and converts the stored level values to the chosen units.
        /// </summary>
        async void OnLevelUnits(object sender, EventArgs e)
        {
            string cancelButton = null;
            // `DisplayActionSheet`'s third argument is the destruction button, so tablets show a
            // second "Cancel". Its result, like a dismissed sheet, matches no branch below and
            // changes nothing.
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                cancelButton = "Cancel";
            }

            string[] choices = {"Inches", "Centimeters", "Tenths of Inches" };
            string action = await DisplayActionSheet("Select Level Units", "Cancel", cancelButton, choices);

            // apply user selection
            if (action == "Inches")
            {
                // The old units must be captured before `SensorUnits` is overwritten, because
                // `RefreshUnits` converts from `previousUnits` to the new value. Choosing the
                // current units again converts from a unit to itself.
                previousUnits = (UnitsOfMeasureEnum)EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.SensorUnits].Value;
                EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.SensorUnits].Value = UnitsOfMeasureEnum.Inches;
                buttonLevelUnits.Text = "Inches";
                RefreshUnits();
                EzConnectStatus.Instance.OnNeedToApplySettings(true);
            }
            else if (action == "Centimeters")
            {
                previousUnits = (UnitsOfMeasureEnum)EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.SensorUnits].Value;
                EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.SensorUnits].Value = UnitsOfMeasureEnum.Centimeters;
                buttonLevelUnits.Text = "Centimeters";
                RefreshUnits();
                EzConnectStatus.Instance.OnNeedToApplySettings(true);
            }
            else if (action == "Tenths of Inches")
            {
                previousUnits = (UnitsOfMeasureEnum)EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.SensorUnits].Value;
                EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.SensorUnits].Value = UnitsOfMeasureEnum.TenthsOfInches;
                buttonLevelUnits.Text = "Tenths of Inches";
                RefreshUnits();
                EzConnectStatus.Instance.OnNeedToApplySettings(true);
            }
        }
        /// <summary>
        /// Offers the two transducer ranges, 40 and 100 inches, as text in the current units. The
        /// stored value is the `LevelTransmitterEnum` member, which does not depend on units.
        /// </summary>
        async void OnLevelTransducerRange(object sender, EventArgs e)
        {
            string Range40 = "40";
            string Range100 = "100";
            // Both choices are converted to the current units so the sheet text matches what
            // `RefreshSettings` displays. The returned action is compared against these converted
            // strings.
            EnumHelper.ConvertUnits(ref Range40,UnitsOfMeasureEnum.Inches, (UnitsOfMeasureEnum)EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.SensorUnits].Value);
            EnumHelper.ConvertUnits(ref Range100, UnitsOfMeasureEnum.Inches, (UnitsOfMeasureEnum)EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.SensorUnits].Value);

            string cancelButton = null;
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                cancelButton = "Cancel";
            }

            string[] choices = {Range40, Range100 };
            string action = await DisplayActionSheet("Select Level Transducer Range", "Cancel", cancelButton, choices);
            // apply user selection
            if ( action == Range40)
            {
                EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.LevelTransmitter_MaxLevel].Value = LevelTransmitterEnum.LT_40;
                buttonLevelTransducerRange.Text = Range40; 
                EzConnectStatus.Instance.OnNeedToApplySettings(true);
            }
            else if (action == Range100)
            {
                EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.LevelTransmitter_MaxLevel].Value = LevelTransmitterEnum.LT_100;
                buttonLevelTransducerRange.Text = Range100;
                EzConnectStatus.Instance.OnNeedToApplySettings(true);
            }
        }
        /// <summary>
        /// Entry colours come from page resources stored as hex strings; the `(String)` cast
        /// expects each key to hold a string.
        /// </summary>
        void OnGaugeRangeFocused (object sender, EventArgs e)
        {
            entryGaugeRange.BackgroundColor = Color.FromHex((String)Resources["EntryBackgroundColor_Focused"]);
            entryGaugeRange.TextColor = Color.FromHex((String)Resources["EntryTextColor_Focused"]);
        }
        /// <summary>
        /// Stores the gauge range with no bounds check here; `RefreshSettings` later caps it at the
        /// transducer range.
        /// </summary>
        void OnGaugeRangeUnfocused(object sender, EventArgs e)
        {
            entryGaugeRange.BackgroundColor = Color.FromHex((String)Resources["EntryBackgroundColor_Unfocused"]);
            entryGaugeRange.TextColor = Color.FromHex((String)Resources["EntryTextColor_Unfocused"]);

            // `TryParse` leaves `value` at 0 on failure, so empty or non-numeric text is stored as
            // 0. Parsing follows the current culture.
            double value = 0.0;
            Double.TryParse(entryGaugeRange.Text, out value);
            EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.Gauge_OpRange].Value = value;

            EzConnectStatus.Instance.OnNeedToApplySettings(true);
        }
        void OnAlarmSetpointFocused(object sender, EventArgs e)
        {
            entryAlarmSetpoint.BackgroundColor = Color.FromHex((String)Resources["EntryBackgroundColor_Focused"]);
            entryAlarmSetpoint.TextColor = Color.FromHex((String)Resources["EntryTextColor_Focused"]);
        }
        /// <summary>
        /// Stores the alarm level unchecked; `RefreshSettings` later pulls it into the
        /// minimum-alarm to range span.
        /// </summary>
        void OnAlarmSetpointUnfocused(object sender, EventArgs e)
        {
            entryAlarmSetpoint.BackgroundColor = Color.FromHex((String)Resources["EntryBackgroundColor_Unfocused"]);
            entryAlarmSetpoint.TextColor = Color.FromHex((String)Resources["EntryTextColor_Unfocused"]);

            double value = 0.0;
            Double.TryParse(entryAlarmSetpoint.Text, out value);
            EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.AlarmLevel].Value = value;

            EzConnectStatus.Instance.OnNeedToApplySettings(true);
        }
        void OnOverrideSetpointFocused(object sender, EventArgs e)
        {
            entryOverrideSetpoint.BackgroundColor = Color.FromHex((String)Resources["EntryBackgroundColor_Focused"]);
            entryOverrideSetpoint.TextColor = Color.FromHex((String)Resources["EntryTextColor_Focused"]);
        }
        /// <summary>
        /// Besides storing the value, marks the override as the edited setpoint so its lower-floor
        /// clamp applies on the next refresh.
        /// </summary>
        void OnOverrideSetpointUnfocused(object sender, EventArgs e)
        {
            entryOverrideSetpoint.BackgroundColor = Color.FromHex((String)Resources["EntryBackgroundColor_Unfocused"]);
            entryOverrideSetpoint.TextColor = Color.FromHex((String)Resources["EntryTextColor_Unfocused"]);

            double value = 0.0;
            Double.TryParse(entryOverrideSetpoint.Text, out value);
            EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.OverrideLevel].Value = value;

            OverStartStopChanged = (int)LevelSettingsEnum.OverrideLevel;
            EzConnectStatus.Instance.OnNeedToApplySettings(true);
        }
        void OnStartSetpointFocused(object sender, EventArgs e)
        {
            entryStartSetpoint.BackgroundColor = Color.FromHex((String)Resources["EntryBackgroundColor_Focused"]);
            entryStartSetpoint.TextColor = Color.FromHex((String)Resources["EntryTextColor_Focused"]);
        }
        /// <summary>
        /// Marks start as the edited setpoint so `RefreshSettings` applies its floor against the
        /// neighbouring setpoint.
        /// </summary>
        void OnStartSetpointUnfocused(object sender, EventArgs e)
        {
            entryStartSetpoint.BackgroundColor = Color.FromHex((String)Resources["EntryBackgroundColor_Unfocused"]);
            entryStartSetpoint.TextColor = Color.FromHex((String)Resources["EntryTextColor_Unfocused"]);

            double value = 0.0;
            Double.TryParse(entryStartSetpoint.Text, out value);

            EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StartLevel].Value = value;
            OverStartStopChanged = (int)LevelSettingsEnum.StartLevel;
            EzConnectStatus.Instance.OnNeedToApplySettings(true);
        }
        void OnStopSetpointFocused(object sender, EventArgs e)
        {
            entryStopSetpoint.BackgroundColor = Color.FromHex((String)Resources["EntryBackgroundColor_Focused"]);
            entryStopSetpoint.TextColor = Color.FromHex((String)Resources["EntryTextColor_Focused"]);
        }
        /// <summary>
        /// Marks stop as the edited setpoint so `RefreshSettings` applies its floor clamp on the
        /// next refresh.
        /// </summary>
        void OnStopSetpointUnfocused(object sender, EventArgs e)
        {
            entryStopSetpoint.BackgroundColor = Color.FromHex((String)Resources["EntryBackgroundColor_Unfocused"]);
            entryStopSetpoint.TextColor = Color.FromHex((String)Resources["EntryTextColor_Unfocused"]);

            double value = 0.0;
            Double.TryParse(entryStopSetpoint.Text, out value);

            EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StopLevel].Value = value;
            OverStartStopChanged = (int)LevelSettingsEnum.StopLevel;
            EzConnectStatus.Instance.OnNeedToApplySettings(true);
        }
        /// <summary>
        /// Every editable control and action button is switched together. A connected state enables
        /// them all, including the alarm entry that `ResetButtonsAndLabels` disables.
        /// </summary>
        private void EnableButtonsEntries(bool Enabled)
        {
            // enable or disable relevant controls on this page based on current connectivity state
            buttonLevelUnits.IsEnabled = Enabled;
            buttonLevelTransducerRange.IsEnabled = Enabled;
            entryGaugeRange.IsEnabled = Enabled;

            entryAlarmSetpoint.IsEnabled = Enabled;
            entryOverrideSetpoint.IsEnabled = Enabled;
            entryStartSetpoint.IsEnabled = Enabled;
            entryStopSetpoint.IsEnabled = Enabled;

            buttonLoadSettings.IsEnabled = Enabled;
            buttonSaveSettings.IsEnabled = Enabled;
            buttonCancel.IsEnabled = Enabled;
            buttonApply.IsEnabled = Enabled;
        }
        /// <summary>
        /// Reads units, pump direction and current values from the store, clamps them, writes any
        /// change back, then fills every entry and label. `Double.Parse` throws on text that is not
        /// a number in the current culture, so each `StringValue` read here must be numeric.
        /// </summary>
        private void RefreshSettings()
        {
            UnitsOfMeasureEnum currentUnits = (UnitsOfMeasureEnum)EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.SensorUnits].Value;
            // Tenths of inches show one decimal in the range labels; other units show whole
            // numbers.
            string format = "F0";
            if (currentUnits == UnitsOfMeasureEnum.TenthsOfInches)
            {
                format = "F1";
            }
            // bPumpingDown is true for every direction except Up. It picks which ordering chain is
            // enforced below.
            bool bPumpingDown = true;
            if((PumpingDirectionEnum)EzConnectStatus.Instance.PumpSettings[(int)PumpSettingsEnum.PumpDirection].Value == PumpingDirectionEnum.Up)
            {
                bPumpingDown = false;
            }

            // update controls with new settings data
            string MaxRange = EnumHelper.ParseLevelTransmitterStringFromEnum((LevelTransmitterEnum)EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.LevelTransmitter_MaxLevel].Value, currentUnits);
            // `MaxRange` is the transducer range as text in current units. It serves as the
            // numeric upper bound and as the button and label text.
            double numMaxRange = Double.Parse(MaxRange);
            // Snapshots of the three setpoints. Each clamp below updates the matching local as
            // well as the store, so later steps and the labels see the corrected values.
            double overrideLevel = Double.Parse(EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.OverrideLevel].StringValue);
            double startLevel = Double.Parse(EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StartLevel].StringValue);
            double stopLevel = Double.Parse(EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StopLevel].StringValue);

            // A 3-inch floor converted to current units. It bounds the alarm and is the floor of
            // the lowest setpoint in either chain.
            string MinAlarm = "3";
            EnumHelper.ConvertUnits(ref MinAlarm, UnitsOfMeasureEnum.Inches, (UnitsOfMeasureEnum)EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.SensorUnits].Value);
            double numMinAlarm = Double.Parse(MinAlarm);
            /* Max Range */
            if (Double.Parse(EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.Gauge_OpRange].StringValue) > numMaxRange)
            {
                EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.Gauge_OpRange].Value = numMaxRange;
            }

            /* For Alarm */
            if (Double.Parse(EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.AlarmLevel].StringValue) < numMinAlarm)
            {
                EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.AlarmLevel].Value = numMinAlarm;
            }
            else if (Double.Parse(EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.AlarmLevel].StringValue) > numMaxRange)
            {
                EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.AlarmLevel].Value = numMaxRange;
            }
            // The setpoints are chained with a one-unit gap, and the chain's order depends on
            // bPumpingDown. When it is true, stop sits below start and start sits below override, so
            // the clamps run from override down to stop. Each step reads the locals that the step
            // before it already fixed.
            if (bPumpingDown == true)
            {
                /* Lag Setpoint */
                if (Double.Parse(EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.OverrideLevel].StringValue) < (startLevel + 1) && OverStartStopChanged == (int)LevelSettingsEnum.OverrideLevel)
                {
                    // The floor clamp applies only to the setpoint just edited; otherwise only the
                    // ceiling is checked. Example: start 10, user enters override 8, so 8 < 11 and
                    // override becomes 11.
                    EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.OverrideLevel].Value = startLevel + 1;
                    overrideLevel = startLevel + 1;
                }
                else if (Double.Parse(EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.OverrideLevel].StringValue) > (numMaxRange - 1))
                {
                    // The ceiling keeps one unit below the transducer range. It is reached only
                    // when the floor did not fire.
                    EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.OverrideLevel].Value = numMaxRange - 1;
                    overrideLevel = numMaxRange - 1;
                }

                /* Lead Setpoint */
                if(EzConnectStatus.Instance.GetModifiedLabel(SettingIdEnum.OverrideLevel) == " ")
                {
                    // A single-space override label takes the branch where start's ceiling is
                    // `numMaxRange − 1` instead of `overrideLevel − 1`. The same test later hides
                    // the override row.
                    if (Double.Parse(EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StartLevel].StringValue) < (stopLevel + 1) && OverStartStopChanged == (int)LevelSettingsEnum.StartLevel)
                    {
                        EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StartLevel].Value = stopLevel + 1;
                        startLevel = stopLevel + 1;
                    }
                    else if (Double.Parse(EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StartLevel].StringValue) > (numMaxRange - 1))
                    {
                        EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StartLevel].Value = numMaxRange - 1;
                        startLevel = numMaxRange - 1;
                    }
                }
                else
                {
                    // Start's ceiling here uses the override local as already clamped above.
                    // Example: override 20, start 25 gives start 19.
                    if (Double.Parse(EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StartLevel].StringValue) < (stopLevel + 1) && OverStartStopChanged == (int)LevelSettingsEnum.StartLevel)
                    {
                        EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StartLevel].Value = stopLevel + 1;
                        startLevel = stopLevel + 1;
                    }
                    else if (Double.Parse(EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StartLevel].StringValue) > (overrideLevel - 1))
                    {
                        EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StartLevel].Value = overrideLevel - 1;
                        startLevel = overrideLevel - 1;
                    }
                }
                    /* Stop Setpoint */
                if (Double.Parse(EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StopLevel].StringValue) < numMinAlarm && OverStartStopChanged == (int)LevelSettingsEnum.StopLevel)
                {
                        // Stop's floor is the minimum-alarm value, applied only when stop was
                        // edited. Its ceiling is one below the start local fixed just above.
                        // Example: start 19, stop 22 gives stop 18.
                        EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StopLevel].Value = numMinAlarm;
                        stopLevel = numMinAlarm;
                }
                else if(Double.Parse(EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StopLevel].StringValue) > (startLevel - 1))
                    {
                        EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StopLevel].Value = startLevel - 1;
                        stopLevel = startLevel - 1;
                    }
            }
            else
            {
                /* Stop Setpoint */
                if (Double.Parse(EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StopLevel].StringValue) < (startLevel + 1) && OverStartStopChanged == (int)LevelSettingsEnum.StopLevel)
                {
                    // Pumping up reverses the chain: override is lowest, then start, then stop.
                    // Stop is checked first against the start local as read, since start is
                    // clamped after it.
                    EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StopLevel].Value = startLevel + 1;
                    stopLevel = startLevel + 1;
                }
                else if (Double.Parse(EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StopLevel].StringValue) > (numMaxRange - 1))
                {
                    EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StopLevel].Value = numMaxRange - 1;
                    stopLevel = numMaxRange - 1;
                }

                /* Lead Setpoint */
                if (EzConnectStatus.Instance.GetModifiedLabel(SettingIdEnum.OverrideLevel) == " ")
                {
                    // Here the start floor is one unit above overrideLevel. Its
                    // ceiling is one unit below stop, or the range when the override is not in
                    // use.
                    if (Double.Parse(EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StartLevel].StringValue) < (overrideLevel + 1) && OverStartStopChanged == (int)LevelSettingsEnum.StartLevel)
                    {
                        EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StartLevel].Value = overrideLevel + 1;
                        startLevel = overrideLevel + 1;
                    }
                    else if (Double.Parse(EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StartLevel].StringValue) > (numMaxRange - 1))
                    {
                        EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StartLevel].Value = numMaxRange - 1;
                        startLevel = numMaxRange - 1;
                    }
                }
                else
                {
                    // With the override in use, start must sit between `overrideLevel + 1` and
                    // `stopLevel − 1`, using the stop local clamped just above.
                    if (Double.Parse(EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StartLevel].StringValue) < (overrideLevel + 1) && OverStartStopChanged == (int)LevelSettingsEnum.StartLevel)
                    {
                        EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StartLevel].Value = overrideLevel + 1;
                        startLevel = overrideLevel + 1;
                    }
                    else if (Double.Parse(EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StartLevel].StringValue) > (stopLevel - 1))
                    {
                        EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StartLevel].Value = stopLevel - 1;
                        startLevel = stopLevel - 1;
                    }
                }
                /* Lag Setpoint */
                if (Double.Parse(EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.OverrideLevel].StringValue) < numMinAlarm && OverStartStopChanged == (int)LevelSettingsEnum.OverrideLevel)
                {
                    // Override is the lowest setpoint here, floored at the minimum-alarm value
                    // when edited and capped one below the clamped start.
                    EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.OverrideLevel].Value = numMinAlarm;
                    overrideLevel = numMinAlarm;
                }
                else if (Double.Parse(EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.OverrideLevel].StringValue) > (startLevel - 1))
                {
                    EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.OverrideLevel].Value = startLevel - 1;
                    overrideLevel = startLevel - 1;
                }
            }

            // set units and transducer range button text
            buttonLevelUnits.Text = EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.SensorUnits].StringValue;
             buttonLevelTransducerRange.Text = MaxRange;

            // set gauge range entry box text
            entryGaugeRange.Text = EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.Gauge_OpRange].StringValue;

            // set alarm level 
            entryAlarmSetpoint.Text = EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.AlarmLevel].StringValue;

            // set lead, lag, stop levels
            entryOverrideSetpoint.Text = EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.OverrideLevel].StringValue;
            entryStartSetpoint.Text = EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StartLevel].StringValue;
            entryStopSetpoint.Text = EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.StopLevel].StringValue;
        
            // set ranges for labels

            labelGaugeRange.Text = "Gauge Range (0-" + MaxRange + ")"; 
                     
            // Ranges are formatted with `format`. Example in inches with a 40 range: "(3-40)".
            labelAlarmSetpoint.Text =  EzConnectStatus.Instance.GetModifiedLabel(SettingIdEnum.AlarmLevel) + " Setpoint (" + numMinAlarm.ToString(format) + "-" + numMaxRange.ToString(format) + ")";
             // Each setpoint label shows the room between its clamped neighbours. Example, pumping
             // down, inches, range 40, stop 5, start 10, override 20: override "(11-39)", start
             // "(6-19)", stop "(3-9)".
             if(bPumpingDown == true)
            {
                labelOverrideSetpoint.Text =  EzConnectStatus.Instance.GetModifiedLabel(SettingIdEnum.OverrideLevel) + " Setpoint (" + (startLevel + 1).ToString(format) + "-" + (numMaxRange - 1).ToString(format) + ")";
                labelStartSetpoint.Text =  EzConnectStatus.Instance.GetModifiedLabel(SettingIdEnum.StartLevel) + " Setpoint (" + (stopLevel + 1).ToString(format) + "-" + (overrideLevel - 1).ToString(format) + ")";
                labelStopSetpoint.Text =  EzConnectStatus.Instance.GetModifiedLabel(SettingIdEnum.StopLevel) + " Setpoint (" + numMinAlarm.ToString(format) + "-" + (startLevel - 1).ToString(format) + ")";

            }
            else
            {
                labelOverrideSetpoint.Text =  EzConnectStatus.Instance.GetModifiedLabel(SettingIdEnum.OverrideLevel) + " Setpoint (" + (numMinAlarm).ToString(format) + "-" + (startLevel - 1).ToString(format) + ")";
                labelStartSetpoint.Text =  EzConnectStatus.Instance.GetModifiedLabel(SettingIdEnum.StartLevel) + " Setpoint (" + (overrideLevel + 1).ToString(format) + "-" + (stopLevel - 1).ToString(format) + ")";
                labelStopSetpoint.Text =  EzConnectStatus.Instance.GetModifiedLabel(SettingIdEnum.StopLevel) + " Setpoint (" + (startLevel + 1).ToString(format)  + "-" + (numMaxRange - 1).ToString(format) + ")";
            }
            // With a single-space override label, start's upper bound becomes `numMaxRange − 1`,
            // matching the clamp used in that case, and the override row is hidden.
            if(EzConnectStatus.Instance.GetModifiedLabel(SettingIdEnum.OverrideLevel) == " ")
            {
                if(bPumpingDown == true)
                {
                    labelStartSetpoint.Text =  EzConnectStatus.Instance.GetModifiedLabel(SettingIdEnum.StartLevel) + " Setpoint (" + (stopLevel + 1).ToString(format) + "-" + (numMaxRange - 1).ToString(format) + ")";
                }
                else
                {
                    labelStartSetpoint.Text =  EzConnectStatus.Instance.GetModifiedLabel(SettingIdEnum.StartLevel) + " Setpoint (" + (overrideLevel + 1).ToString(format) + "-" + (numMaxRange - 1).ToString(format) + ")";

                }
                stackOverrideSetpoint.IsVisible = false;
            }
            else
            {
                stackOverrideSetpoint.IsVisible = true;
            }
            // Clearing the marker stops later refreshes, such as those from status events, from
            // reapplying a floor clamp to a setpoint that was not just edited.
            OverStartStopChanged = 0;
        }
        /// <summary>
        /// Puts placeholder text in every field and default titles on the labels. It also disables
        /// the alarm entry, which only `EnableButtonsEntries(true)` turns back on.
        /// </summary>
        private void ResetButtonsAndLabels()
        {
            // restore controls to uninitialized state
            buttonLevelUnits.Text = "-";
            buttonLevelTransducerRange.Text = "-";

            entryGaugeRange.Text = "";
            entryAlarmSetpoint.Text = "";
            entryOverrideSetpoint.Text = "-";
            entryStartSetpoint.Text = "-";
            entryStopSetpoint.Text = "-";

            labelGaugeRange.Text = "Gauge Range";
            labelStopSetpoint.Text = "Stop Setpoint";
            labelStartSetpoint.Text = "Lead Setpoint";
            labelOverrideSetpoint.Text = "Lag Setpoint";
            labelAlarmSetpoint.Text = "Alarm Setpoint";

            stackOverrideSetpoint.IsVisible = true;
            entryAlarmSetpoint.IsEnabled = false;
        }
         /// <summary>
         /// Converts each stored level value from `previousUnits` to the current `SensorUnits`. It
         /// must be called after `SensorUnits` changes and after `previousUnits` holds the old
         /// units, as `OnLevelUnits` does.
         /// </summary>
         private void RefreshUnits()
        {
            UnitsOfMeasureEnum old;
            UnitsOfMeasureEnum latest;
            old = this.previousUnits;
            latest = (UnitsOfMeasureEnum)EzConnectStatus.Instance.CLevelSettings[(int)LevelSettingsEnum.SensorUnits].Value;
            // `previousUnits` is updated to the new units before converting, so a later call with
            // no unit change converts each value to the same units.
            this.previousUnits = latest;
            // Walks every `LevelSettingsEnum` index from `Gauge_OpRange` through `StopLevel`
            // inclusive. Any setting whose index falls in that span is converted as a length.
            for (int i = (int)LevelSettingsEnum.Gauge_OpRange; i <= (int)LevelSettingsEnum.StopLevel; i++)
            {
                string temp = EzConnectStatus.Instance.CLevelSettings[i].StringValue;
                EnumHelper.ConvertUnits(ref temp, old, latest);
                // The converted text is stored back as `Value`, replacing the numeric value with
                // its string form.
                EzConnectStatus.Instance.CLevelSettings[i].Value = temp;
            }
     }
    }
}
