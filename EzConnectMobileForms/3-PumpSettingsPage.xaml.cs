/*
 * Drives a Xamarin.Forms page that shows and edits a pump's settings, which are kept in the shared
 * EzConnectStatus.Instance.PumpSettings table. The constructor fills the hour, minute and second
 * pickers, starts with all controls disabled and subscribes to status, apply-needed and
 * connection-state events. Connection changes enable, disable or blank the controls and show
 * progress banners. Status and apply-needed events reload the controls from the table through
 * RefreshSettings. User edits, made in action sheets or on picker unfocus, write a new value into
 * the table and call EzConnectStatus.Instance.OnNeedToApplySettings(true); this page's
 * apply-needed handler then swaps Load/Save for Cancel/Apply and shows a warning banner.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EzConnectMobileForms
{
		public partial class PumpSettingsPage : ContentPage
		{
				/// <summary>
				/// App object passed in by the constructor. It gives access to _CommManager, for
				/// connection events and seconds-to-text formatting, and to SwitchToPage4, used
				/// after a pumping direction change.
				/// </summary>
				private App _app;

				/// <summary>
				/// Order matters here. InitializeComponent creates the named controls used below,
				/// and the pickers are filled before any code sets a SelectedIndex on them. The
				/// controls start disabled, and only the connected cases of
				/// OnConnectionStateChanged turn them back on.
				/// </summary>
				public PumpSettingsPage (App app)
				{
						InitializeComponent ();

						// save the main app object
						this._app = app;
	
						// set binding context
						BindingContext = new SettingsPageButtonsViewModel (this._app, this);

						// build the hh
						for (int i = 0; i < 100; i++) {
								// Each item's text is its zero-padded index, so item i reads as
								// the number i: index 7 shows "07" and index 42 shows "42".
								// RefreshSettings and the Changed* methods rely on the index being
								// equal to the value.
								string K = i.ToString ();
								// Hours run from 00 to 99, so each hour picker holds 100 items and
								// the largest selectable interval is 99 hours.
								if (i < 10) {
										// int 0 ... 09
										string keyWithZero = "0" + K;
										// All four hour pickers get the same list, so the same
										// index means the same hour count in each of them.
										pickerTimedDoseOnIntervalHours.Items.Add (keyWithZero);
										pickerTimedDoseOffIntervalHours.Items.Add (keyWithZero);
										pickerTimedDoseOverrideOnIntervalHours.Items.Add (keyWithZero);
										pickerTimedDoseOverrideOffIntervalHours.Items.Add (keyWithZero);
								} else {
										// int 10 ... 99
										pickerTimedDoseOnIntervalHours.Items.Add (K);
										pickerTimedDoseOffIntervalHours.Items.Add (K);
										pickerTimedDoseOverrideOnIntervalHours.Items.Add (K);
										pickerTimedDoseOverrideOffIntervalHours.Items.Add (K);
								}
						}

						// build the mm and ss
						for (int i = 0; i < 60; i++) {
								// Minutes and seconds share one 00 to 59 list built the same way,
								// so index 5 shows "05" and means 5 minutes or 5 seconds.
								string K = i.ToString ();
								if (i < 10) {
										// int 0 ... 09
										string keyWithZero = "0" + K;
										pickerTimedDoseOnIntervalMinutes.Items.Add (keyWithZero);
										pickerTimedDoseOnIntervalSeconds.Items.Add (keyWithZero);
										pickerTimedDoseOffIntervalMinutes.Items.Add (keyWithZero);
										pickerTimedDoseOffIntervalSeconds.Items.Add (keyWithZero);
										pickerTimedDoseOverrideOnIntervalMinutes.Items.Add (keyWithZero);
										pickerTimedDoseOverrideOnIntervalSeconds.Items.Add (keyWithZero);
										pickerTimedDoseOverrideOffIntervalMinutes.Items.Add (keyWithZero);
										pickerTimedDoseOverrideOffIntervalSeconds.Items.Add (keyWithZero);
								} else {
										// int 10 ... 59
										pickerTimedDoseOnIntervalMinutes.Items.Add (K);
										pickerTimedDoseOnIntervalSeconds.Items.Add (K);
										pickerTimedDoseOffIntervalMinutes.Items.Add (K);
										pickerTimedDoseOffIntervalSeconds.Items.Add (K);
										pickerTimedDoseOverrideOnIntervalMinutes.Items.Add (K);
										pickerTimedDoseOverrideOnIntervalSeconds.Items.Add (K);
										pickerTimedDoseOverrideOffIntervalMinutes.Items.Add (K);
										pickerTimedDoseOverrideOffIntervalSeconds.Items.Add (K);
								}
						}

						// Nothing is editable until a connected state arrives, because the pickers
						// hold no loaded values yet.
						EnableButtonsEntries (false);

						// Listener for Status changed
						EzConnectStatus.Instance.StatusChanged += OnPacketStatusChanged;
						// Together with the StatusChanged subscription above, these handlers keep
						// the page in step with the shared status object and the communication
						// manager.
						EzConnectStatus.Instance.NeedToApplySettings += OnNeedToApplySettings;
						_app._CommManager.ConnectionStateChanged += OnConnectionStateChanged;
				}

				// Define size
				protected override void OnSizeAllocated (double width, double height)
				{
						// Cancel and Apply split the row width that is left after
						// stackCancelApply's padding and spacing. For example, a width of 400 with
						// padding of 10 left and right and spacing of 10 gives (400 - 30) / 2 =
						// 185 for each button.
						base.OnSizeAllocated (width, height);

						// size buttons
						var WidthRequestButtons = (width - (stackCancelApply.Padding.Left + stackCancelApply.Padding.Right + stackCancelApply.Spacing)) / 2;
						buttonCancel.WidthRequest = WidthRequestButtons;
						buttonApply.WidthRequest = WidthRequestButtons;

						// Load and Save get the same width, which is computed from
						// stackCancelApply's padding and spacing and not from their own stack's.
						buttonLoadSettings.WidthRequest = WidthRequestButtons;
						buttonSaveSettings.WidthRequest = WidthRequestButtons;

						// In landscape at a width of 320 or less, the interval labels are fixed at
						// 150. Wider landscape and all portrait layouts give each label the full
						// page width.
						if (width > height) {
								// landscape
								if (width <= 320) {
										labelTimedDoseOnInterval.WidthRequest = 150;
										labelTimedDoseOffInterval.WidthRequest = 150;
										labelTimedDoseOverrideOnInterval.WidthRequest = 150;
										labelTimedDoseOverrideOffInterval.WidthRequest = 150;
								} else {
										labelTimedDoseOnInterval.WidthRequest = width;
										labelTimedDoseOffInterval.WidthRequest = width;
										labelTimedDoseOverrideOnInterval.WidthRequest = width;
										labelTimedDoseOverrideOffInterval.WidthRequest = width;
								}
						} else {
								// portrait - width <= height
								labelTimedDoseOnInterval.WidthRequest = width;
						labelTimedDoseOffInterval.WidthRequest = width;
						labelTimedDoseOverrideOnInterval.WidthRequest = width;
						labelTimedDoseOverrideOffInterval.WidthRequest = width;
				}
		}

		/// <summary>
		/// Fires on any packet status change, and reloads all controls from the shared settings
		/// table.
		/// </summary>
		private void OnPacketStatusChanged (object sender, EventArgs e)
		{
				RefreshSettings ();
		}

		/// <summary>
		/// Runs after any edit on this page, because each edit calls
		/// EzConnectStatus.Instance.OnNeedToApplySettings.
		/// </summary>
		private void OnNeedToApplySettings (object sender, ApplySettingsEventArgs e)
		{
				// True means edited values sit in the table but are not yet applied, so the
				// warning banner shows and Cancel/Apply replace Load/Save. False restores the idle
				// layout. Both branches then reload the controls.
				if (e.needToApplySettingsFlag) {
						// show the "changes not applied" box
						viewChangesWarning.IsVisible = true;

						// hide load and save, show cancel and apply
						stackLoadSaveSettings.IsVisible = false;
						stackCancelApply.IsVisible = true;
				} else {
						// hide the "changes not applied" box
						viewChangesWarning.IsVisible = false;

						// show load and save, hide cancel and apply
						stackLoadSaveSettings.IsVisible = true;
						stackCancelApply.IsVisible = false;
				}
				// refresh the settings
				RefreshSettings ();
		}

		private void OnConnectionStateChanged (object sender, ConnectionStateEventArgs e)
		{
				// The handler does not rely on the thread the event arrives on: every change to
				// controls is posted to the main thread.
				Device.BeginInvokeOnMainThread (() => {
						switch (e.connectionState) {

						// All three connected states share one branch. It hides the banner and
						// restores the red colour and the apply-warning text that the
						// Writing/Loading states replace. It then shows Load/Save, enables and
						// reloads the controls and closes the popup.
						case ConnectionState.Connected:
						case ConnectionState.ConnectedPasswordVerified:
						case ConnectionState.ConnectedLoadingDataSuccessful:
								// reset objects
								viewChangesWarning.IsVisible = false;
								// The text is restored here because the writing and loading cases
								// below overwrite the same label.
								labelChangesWarning.Text = "Settings changes must be applied for them to take effect.";
								viewChangesWarning.BackgroundColor = Color.Red;
								// do NOT change the buttons

								// data is present, show load and save
								stackLoadSaveSettings.IsVisible = true;
								stackCancelApply.IsVisible = false;

								EnableButtonsEntries (true);
								RefreshSettings ();
								// hide StatusPopup dialog
								StatusPopup.IsVisible = false;
								break;

						// While connecting there is no data to show, so the controls are disabled,
						// the buttons are blanked to "-" and the pickers are cleared before the
						// popup appears.
						case ConnectionState.Connecting:
								EnableButtonsEntries (false);
								ResetButtonsAndLabels ();
								labelStatusPopup.Text = "Connecting...";
								StatusPopup.IsVisible = true;
								break;

						// Writing and loading reuse the banner in the FF9900 colour with their own
						// text, and lock the controls until a connected state enables them again.
						// The values already on screen stay as they are.
						case ConnectionState.ConnectedWritingData:
								viewChangesWarning.IsVisible = true; // we are going to show "Writing Settings..."
								labelChangesWarning.Text = "Writing Settings...";
								viewChangesWarning.BackgroundColor = Color.FromHex ("FF9900");

								// Locking the controls during the write keeps the user from
								// editing values while they are being sent.
								EnableButtonsEntries (false);
								// show StatusPopup dialog
								labelStatusPopup.Text = "Data Activity...";
								StatusPopup.IsVisible = true;
								break;

						// Same layout as the writing case, with only the banner text differing.
						case ConnectionState.ConnectedLoadingData:
								viewChangesWarning.IsVisible = true; // we are going to show "Loading Settings..."
								labelChangesWarning.Text = "Loading Settings...";
								viewChangesWarning.BackgroundColor = Color.FromHex ("FF9900");

								EnableButtonsEntries (false);
								// show StatusPopup dialog
								labelStatusPopup.Text = "Data Activity...";
								StatusPopup.IsVisible = true;
								break;

						// Any state not listed above disables and blanks the controls and hides
						// the popup. The banner is left as it is.
						default:
								EnableButtonsEntries (false);
								ResetButtonsAndLabels ();
								// hide StatusPopup dialog
								StatusPopup.IsVisible = false;
								break;
						}
				});
		}

		/// <summary>
		/// Called 3-PumpSettingsPage.xaml: <Button Text="-" x:Name="buttonPumpingOperation" Clicked="OnPumpingOperation" />
		/// </summary>
		async void OnPumpingOperation (object sender, EventArgs e)
		{
				// On tablets the action sheet also gets a destructive button labelled Cancel. On
				// other devices, null means no destructive button is shown.
				string destructive = null;
				if (Device.Idiom == TargetIdiom.Tablet)
						destructive = "Cancel";
			
				// The sheet returns the label that was tapped. Cancel, the tablet's destructive
				// Cancel, or dismissing the sheet match no branch below, so nothing changes.
				string who = await DisplayActionSheet ("Select Pumping Operation", "Cancel", destructive,
								   new string[] { "Demand Dose", "Timed Dose" });
			
				if (who == "Demand Dose") {
						// Each setting edit on this page follows this pattern: write the enum into
						// the shared table, then raise the apply-needed flag. The button text is
						// set here for immediate feedback, and RefreshSettings rewrites it from
						// StringValue when it runs.
						EzConnectStatus.Instance.PumpSettings [(int)PumpSettingsEnum.DosingMode].Value = PumpingOperationEnum.Demand;
						buttonPumpingOperation.Text = "Demand Dose";
						EzConnectStatus.Instance.OnNeedToApplySettings (true);
				} else if (who == "Timed Dose") {
						EzConnectStatus.Instance.PumpSettings [(int)PumpSettingsEnum.DosingMode].Value = PumpingOperationEnum.Timed;
						buttonPumpingOperation.Text = "Timed Dose";
						EzConnectStatus.Instance.OnNeedToApplySettings (true);
				}
		}

		/// <summary>
		/// Called 3-PumpSettingsPage.xaml: <Button Text="-" x:Name="buttonPumpConfiguration" Clicked="OnPumpConfiguration" />
		/// </summary>
		async void OnPumpConfiguration (object sender, EventArgs e)
		{
				// Same tablet-only destructive button as in the other selection handlers.
				string destructive = null;
				if (Device.Idiom == TargetIdiom.Tablet)
						destructive = "Cancel";
			
				string who = await DisplayActionSheet ("Select Pump Configuration", "Cancel", destructive,
								   new string[] { "Simplex", "Duplex" });
			
				if (who == "Simplex") {
						// RefreshSettings hides the pumping sequence row whenever
						// EzConnectStatus.Instance.IsSimplex is true.
						EzConnectStatus.Instance.PumpSettings [(int)PumpSettingsEnum.PumpConfig].Value = PumpConfigurationEnum.Simplex;
						buttonPumpConfiguration.Text = "Simplex";
						EzConnectStatus.Instance.OnNeedToApplySettings (true);
				} else if (who == "Duplex") {
						EzConnectStatus.Instance.PumpSettings [(int)PumpSettingsEnum.PumpConfig].Value = PumpConfigurationEnum.Duplex;
						buttonPumpConfiguration.Text = "Duplex";
						EzConnectStatus.Instance.OnNeedToApplySettings (true);
				}
		}

		/// <summary>
		/// Called 3-PumpSettingsPage.xaml: <Button Text="-" x:Name="buttonPumpingDirection" Clicked="OnPumpingDirection" />
		/// </summary>
		async void OnPumpingDirection (object sender, EventArgs e)
		{
				// Unlike the other selection handlers, this one leaves early on cancel and only
				// flags a change when the direction really differs.
				string destructive = null;
				if (Device.Idiom == TargetIdiom.Tablet)
						destructive = "Cancel";

				// This initial value is only a placeholder. Every path that reaches the comparison
				// below assigns direction, and any other choice returns first.
				PumpingDirectionEnum direction = PumpingDirectionEnum.Down;
				string who = await DisplayActionSheet ("Select Pumping Direction", "Cancel", destructive,
								   new string[] { "Down", "Up" });
				

				if (who == "Down") {
						direction = PumpingDirectionEnum.Down;
						buttonPumpingDirection.Text = "Down";
				} else if (who == "Up") {
						direction = PumpingDirectionEnum.Up;
						buttonPumpingDirection.Text = "Up";
				} else {
						return;
				}

				// A real change goes through PumpDirectionChanged and moves the app to page 4
				// before the apply flag is raised. Choosing the stored direction again only
				// updates the button text.
				if ((PumpingDirectionEnum)EzConnectStatus.Instance.PumpSettings [(int)PumpSettingsEnum.PumpDirection].Value != direction) {
						EzConnectStatus.Instance.PumpDirectionChanged (direction);
						_app.SwitchToPage4 ();
						EzConnectStatus.Instance.OnNeedToApplySettings (true);
				}
		}

		/// <summary>
		/// Called 3-PumpSettingsPage.xaml: <Button Text="-" x:Name="buttonPumpingSequence" Clicked="OnPumpingSequence" />
		/// </summary>
		async void OnPumpingSequence (object sender, EventArgs e)
		{
				string destructive = null;
				if (Device.Idiom == TargetIdiom.Tablet)
						destructive = "Cancel";
			
				string who = await DisplayActionSheet ("Select Pump Sequence", "Cancel", destructive,
								   new string[] { "Alternate", "2-1", "1-2" });
			
				// The three choices map to Alternate, TwoAndOne and OneAndTwo. RefreshSettings
				// hides the row holding this button when the setup is simplex.
				if (who == "Alternate") {
						EzConnectStatus.Instance.PumpSettings [(int)PumpSettingsEnum.PumpSequence].Value = PumpSequenceEnum.Alternate;
						buttonPumpingSequence.Text = "Alternate";
						EzConnectStatus.Instance.OnNeedToApplySettings (true);
				} else if (who == "2-1") {
						EzConnectStatus.Instance.PumpSettings [(int)PumpSettingsEnum.PumpSequence].Value = PumpSequenceEnum.TwoAndOne;
						buttonPumpingSequence.Text = "2-1";
						EzConnectStatus.Instance.OnNeedToApplySettings (true);
				} else if (who == "1-2") {
						EzConnectStatus.Instance.PumpSettings [(int)PumpSettingsEnum.PumpSequence].Value = PumpSequenceEnum.OneAndTwo;
						buttonPumpingSequence.Text = "1-2";
						EzConnectStatus.Instance.OnNeedToApplySettings (true);
				}
		}

		/// <summary>
		/// Called 3-PumpSettingsPage.xaml: Picker Focused Unfocused (by each picker)
		/// </summary>
		void OnTDOnIHoursFocused (object sender, EventArgs e)
		{
				// The focus and unfocus handlers swap colours taken from page resources. Each key
				// must exist in Resources as a hex colour string, or the lookup or the cast fails.
				pickerTimedDoseOnIntervalHours.BackgroundColor = Color.FromHex ((string)Resources ["PickerBackgroundColor_Focused"]);
				pickerTimedDoseOnIntervalHours.TextColor = Color.FromHex ((string)Resources ["PickerTextColor_Focused"]);
		}

		void OnTDOnIHoursUnfocused (object sender, EventArgs e)
		{
				// Unfocus restores the colours, makes the picker redraw through
				// pickerPasteBandaid, and then recomputes the on interval from all three pickers.
				// A change to hours, minutes or seconds therefore ends up in the same setting.
				pickerTimedDoseOnIntervalHours.BackgroundColor = Color.FromHex ((string)Resources ["PickerBackgroundColor_Unfocused"]);
				pickerTimedDoseOnIntervalHours.TextColor = Color.FromHex ((string)Resources ["PickerTextColor_Unfocused"]);
						
				pickerPasteBandaid (pickerTimedDoseOnIntervalHours);
						
				ChangedTimedDoseOnInterval ();
		}

		void OnTDOnIMinutesFocused (object sender, EventArgs e)
		{
				pickerTimedDoseOnIntervalMinutes.BackgroundColor = Color.FromHex ((string)Resources ["PickerBackgroundColor_Focused"]);
				pickerTimedDoseOnIntervalMinutes.TextColor = Color.FromHex ((string)Resources ["PickerTextColor_Focused"]);
		}

		void OnTDOnIMinutesUnfocused (object sender, EventArgs e)
		{
				pickerTimedDoseOnIntervalMinutes.BackgroundColor = Color.FromHex ((string)Resources ["PickerBackgroundColor_Unfocused"]);
				pickerTimedDoseOnIntervalMinutes.TextColor = Color.FromHex ((string)Resources ["PickerTextColor_Unfocused"]);
						
				pickerPasteBandaid (pickerTimedDoseOnIntervalMinutes);
						
				ChangedTimedDoseOnInterval ();
		}

		void OnTDOnISecondsFocused (object sender, EventArgs e)
		{
				pickerTimedDoseOnIntervalSeconds.BackgroundColor = Color.FromHex ((string)Resources ["PickerBackgroundColor_Focused"]);
				pickerTimedDoseOnIntervalSeconds.TextColor = Color.FromHex ((string)Resources ["PickerTextColor_Focused"]);
		}

		void OnTDOnISecondsUnfocused (object sender, EventArgs e)
		{
				pickerTimedDoseOnIntervalSeconds.BackgroundColor = Color.FromHex ((string)Resources ["PickerBackgroundColor_Unfocused"]);
				pickerTimedDoseOnIntervalSeconds.TextColor = Color.FromHex ((string)Resources ["PickerTextColor_Unfocused"]);
						
				pickerPasteBandaid (pickerTimedDoseOnIntervalSeconds);
						
				ChangedTimedDoseOnInterval ();
		}

		void OnTDOffIHoursFocused (object sender, EventArgs e)
		{
				pickerTimedDoseOffIntervalHours.BackgroundColor = Color.FromHex ((string)Resources ["PickerBackgroundColor_Focused"]);
				pickerTimedDoseOffIntervalHours.TextColor = Color.FromHex ((string)Resources ["PickerTextColor_Focused"]);
		}

		void OnTDOffIHoursUnfocused (object sender, EventArgs e)
		{
				// Same sequence for the off interval, which feeds ChangedTimedDoseOffInterval.
				pickerTimedDoseOffIntervalHours.BackgroundColor = Color.FromHex ((string)Resources ["PickerBackgroundColor_Unfocused"]);
				pickerTimedDoseOffIntervalHours.TextColor = Color.FromHex ((string)Resources ["PickerTextColor_Unfocused"]);
						
				pickerPasteBandaid (pickerTimedDoseOffIntervalHours);
						
				ChangedTimedDoseOffInterval ();
		}

		void OnTDOffIMinutesFocused (object sender, EventArgs e)
		{
				pickerTimedDoseOffIntervalMinutes.BackgroundColor = Color.FromHex ((string)Resources ["PickerBackgroundColor_Focused"]);
				pickerTimedDoseOffIntervalMinutes.TextColor = Color.FromHex ((string)Resources ["PickerTextColor_Focused"]);
		}

		void OnTDOffIMinutesUnfocused (object sender, EventArgs e)
		{
				pickerTimedDoseOffIntervalMinutes.BackgroundColor = Color.FromHex ((string)Resources ["PickerBackgroundColor_Unfocused"]);
				pickerTimedDoseOffIntervalMinutes.TextColor = Color.FromHex ((string)Resources ["PickerTextColor_Unfocused"]);
						
				pickerPasteBandaid (pickerTimedDoseOffIntervalMinutes);
						
				ChangedTimedDoseOffInterval ();
		}

		void OnTDOffISecondsFocused (object sender, EventArgs e)
		{
				pickerTimedDoseOffIntervalSeconds.BackgroundColor = Color.FromHex ((string)Resources ["PickerBackgroundColor_Focused"]);
				pickerTimedDoseOffIntervalSeconds.TextColor = Color.FromHex ((string)Resources ["PickerTextColor_Focused"]);
		}

		void OnTDOffISecondsUnfocused (object sender, EventArgs e)
		{
				pickerTimedDoseOffIntervalSeconds.BackgroundColor = Color.FromHex ((string)Resources ["PickerBackgroundColor_Unfocused"]);
				pickerTimedDoseOffIntervalSeconds.TextColor = Color.FromHex ((string)Resources ["PickerTextColor_Unfocused"]);
						
				pickerPasteBandaid (pickerTimedDoseOffIntervalSeconds);
						
				ChangedTimedDoseOffInterval ();
		}

		void OnTDOverrideOnIHoursFocused (object sender, EventArgs e)
		{
				pickerTimedDoseOverrideOnIntervalHours.BackgroundColor = Color.FromHex ((string)Resources ["PickerBackgroundColor_Focused"]);
				pickerTimedDoseOverrideOnIntervalHours.TextColor = Color.FromHex ((string)Resources ["PickerTextColor_Focused"]);
		}

		void OnTDOverrideOnIHoursUnfocused (object sender, EventArgs e)
		{
				// Same sequence for the override on interval, which feeds
				// ChangedTimedDoseOverrideOnInterval.
				pickerTimedDoseOverrideOnIntervalHours.BackgroundColor = Color.FromHex ((string)Resources ["PickerBackgroundColor_Unfocused"]);
				pickerTimedDoseOverrideOnIntervalHours.TextColor = Color.FromHex ((string)Resources ["PickerTextColor_Unfocused"]);
						
				pickerPasteBandaid (pickerTimedDoseOverrideOnIntervalHours);
						
				ChangedTimedDoseOverrideOnInterval ();
		}

		void OnTDOverrideOnIMinutesFocused (object sender, EventArgs e)
		{
				pickerTimedDoseOverrideOnIntervalMinutes.BackgroundColor = Color.FromHex ((string)Resources ["PickerBackgroundColor_Focused"]);
				pickerTimedDoseOverrideOnIntervalMinutes.TextColor = Color.FromHex ((string)Resources ["PickerTextColor_Focused"]);
		}

		void OnTDOverrideOnIMinutesUnfocused (object sender, EventArgs e)
		{
				pickerTimedDoseOverrideOnIntervalMinutes.BackgroundColor = Color.FromHex ((string)Resources ["PickerBackgroundColor_Unfocused"]);
				pickerTimedDoseOverrideOnIntervalMinutes.TextColor = Color.FromHex ((string)Resources ["PickerTextColor_Unfocused"]);
						
				pickerPasteBandaid (pickerTimedDoseOverrideOnIntervalMinutes);
						
				ChangedTimedDoseOverrideOnInterval ();
		}

		void OnTDOverrideOnISecondsFocused (object sender, EventArgs e)
		{
				pickerTimedDoseOverrideOnIntervalSeconds.BackgroundColor = Color.FromHex ((string)Resources ["PickerBackgroundColor_Focused"]);
				pickerTimedDoseOverrideOnIntervalSeconds.TextColor = Color.FromHex ((string)Resources ["PickerTextColor_Focused"]);
		}

		void OnTDOverrideOnISecondsUnfocused (object sender, EventArgs e)
		{
				pickerTimedDoseOverrideOnIntervalSeconds.BackgroundColor = Color.FromHex ((string)Resources ["PickerBackgroundColor_Unfocused"]);
				pickerTimedDoseOverrideOnIntervalSeconds.TextColor = Color.FromHex ((string)Resources ["PickerTextColor_Unfocused"]);
						
				pickerPasteBandaid (pickerTimedDoseOverrideOnIntervalSeconds);
						
				ChangedTimedDoseOverrideOnInterval ();
		}

		void OnTDOverrideOffIHoursFocused (object sender, EventArgs e)
		{
				pickerTimedDoseOverrideOffIntervalHours.BackgroundColor = Color.FromHex ((string)Resources ["PickerBackgroundColor_Focused"]);
				pickerTimedDoseOverrideOffIntervalHours.TextColor = Color.FromHex ((string)Resources ["PickerTextColor_Focused"]);
		}

		void OnTDOverrideOffIHoursUnfocused (object sender, EventArgs e)
		{
				// Same sequence for the override off interval, which feeds
				// ChangedTimedDoseOverrideOffInterval.
				pickerTimedDoseOverrideOffIntervalHours.BackgroundColor = Color.FromHex ((string)Resources ["PickerBackgroundColor_Unfocused"]);
				pickerTimedDoseOverrideOffIntervalHours.TextColor = Color.FromHex ((string)Resources ["PickerTextColor_Unfocused"]);
						
				pickerPasteBandaid (pickerTimedDoseOverrideOffIntervalHours);
						
				ChangedTimedDoseOverrideOffInterval ();
		}

		void OnTDOverrideOffIMinutesFocused (object sender, EventArgs e)
		{
				pickerTimedDoseOverrideOffIntervalMinutes.BackgroundColor = Color.FromHex ((string)Resources ["PickerBackgroundColor_Focused"]);
				pickerTimedDoseOverrideOffIntervalMinutes.TextColor = Color.FromHex ((string)Resources ["PickerTextColor_Focused"]);
		}

		void OnTDOverrideOffIMinutesUnfocused (object sender, EventArgs e)
		{
				pickerTimedDoseOverrideOffIntervalMinutes.BackgroundColor = Color.FromHex ((string)Resources ["PickerBackgroundColor_Unfocused"]);
				pickerTimedDoseOverrideOffIntervalMinutes.TextColor = Color.FromHex ((string)Resources ["PickerTextColor_Unfocused"]);
						
				pickerPasteBandaid (pickerTimedDoseOverrideOffIntervalMinutes);
						
				ChangedTimedDoseOverrideOffInterval ();
		}

		void OnTDOverrideOffISecondsFocused (object sender, EventArgs e)
		{
				pickerTimedDoseOverrideOffIntervalSeconds.BackgroundColor = Color.FromHex ((string)Resources ["PickerBackgroundColor_Focused"]);
				pickerTimedDoseOverrideOffIntervalSeconds.TextColor = Color.FromHex ((string)Resources ["PickerTextColor_Focused"]);
		}

		void OnTDOverrideOffISecondsUnfocused (object sender, EventArgs e)
		{
				pickerTimedDoseOverrideOffIntervalSeconds.BackgroundColor = Color.FromHex ((string)Resources ["PickerBackgroundColor_Unfocused"]);
				pickerTimedDoseOverrideOffIntervalSeconds.TextColor = Color.FromHex ((string)Resources ["PickerTextColor_Unfocused"]);
						
				pickerPasteBandaid (pickerTimedDoseOverrideOffIntervalSeconds);
						
				ChangedTimedDoseOverrideOffInterval ();
		}

		// Picker not showing Red unless we "bandaid" it!
		private void pickerPasteBandaid (Picker picker)
		{
				// Setting SelectedIndex away and back makes the picker show its current item
				// again. Index 0 bounces through 1 and any other index through 0; for example, 17
				// goes 17, then 0, then 17. A cleared picker at -1 goes to 0 and back to -1.
				int i = picker.SelectedIndex;
			
				if (i == 0) {
						picker.SelectedIndex = 1;
						picker.SelectedIndex = i;
				} else {
						picker.SelectedIndex = 0;
						picker.SelectedIndex = i;
				}
		}		

		// Enable or Disable Items in this page
		private void EnableButtonsEntries (bool Enabled)
		{
				// One switch for all editable controls, including both button rows, so the
				// connection handler can lock or unlock the whole page in one call.
				buttonPumpingOperation.IsEnabled = Enabled;
				buttonPumpConfiguration.IsEnabled = Enabled;
				buttonPumpingDirection.IsEnabled = Enabled;
				buttonPumpingSequence.IsEnabled = Enabled;

				pickerTimedDoseOnIntervalHours.IsEnabled = Enabled;
				pickerTimedDoseOnIntervalMinutes.IsEnabled = Enabled;
				pickerTimedDoseOnIntervalSeconds.IsEnabled = Enabled;

				pickerTimedDoseOffIntervalHours.IsEnabled = Enabled;
				pickerTimedDoseOffIntervalMinutes.IsEnabled = Enabled;
				pickerTimedDoseOffIntervalSeconds.IsEnabled = Enabled;

				pickerTimedDoseOverrideOnIntervalHours.IsEnabled = Enabled;
				pickerTimedDoseOverrideOnIntervalMinutes.IsEnabled = Enabled;
				pickerTimedDoseOverrideOnIntervalSeconds.IsEnabled = Enabled;

				pickerTimedDoseOverrideOffIntervalHours.IsEnabled = Enabled;
				pickerTimedDoseOverrideOffIntervalMinutes.IsEnabled = Enabled;
				pickerTimedDoseOverrideOffIntervalSeconds.IsEnabled = Enabled;

				buttonLoadSettings.IsEnabled = Enabled;
				buttonSaveSettings.IsEnabled = Enabled;
			
				buttonCancel.IsEnabled = Enabled;
				buttonApply.IsEnabled = Enabled;
		}

		/// <summary>
		/// Refreshs the buttons with the values from Pump Settings.
		/// Note Buttons use the StringValue while Pickers use SelectedIndex
		/// </summary>
		private void RefreshSettings ()
		{
				// Buttons show each setting's StringValue directly. Each of the four interval
				// strings is then split at ':' into hh, mm and ss, and each part is parsed
				// straight into a SelectedIndex, because item i reads as i. For example,
				// "01:30:05" selects 1, 30 and 5. Each interval string needs three numeric parts,
				// or int.Parse or the array lookup throws.
				buttonPumpingOperation.Text = EzConnectStatus.Instance.PumpSettings [(int)PumpSettingsEnum.DosingMode].StringValue;
				buttonPumpConfiguration.Text = EzConnectStatus.Instance.PumpSettings [(int)PumpSettingsEnum.PumpConfig].StringValue;
				buttonPumpingDirection.Text = EzConnectStatus.Instance.PumpSettings [(int)PumpSettingsEnum.PumpDirection].StringValue;
				buttonPumpingSequence.Text = EzConnectStatus.Instance.PumpSettings [(int)PumpSettingsEnum.PumpSequence].StringValue;

				// hh:mm:ss
				// TimedDoseOnInterval
				string[] hms = EzConnectStatus.Instance.PumpSettings [(int)PumpSettingsEnum.TimeDoseOnTime].StringValue.Split (new Char [] { ':' });

				// hh -> picker, note that formated 01, but index is 1
				pickerTimedDoseOnIntervalHours.SelectedIndex = int.Parse (hms [0]);
				// mm
				pickerTimedDoseOnIntervalMinutes.SelectedIndex = int.Parse (hms [1]);
				// ss
				pickerTimedDoseOnIntervalSeconds.SelectedIndex = int.Parse (hms [2]);

				// TimedDoseOffInterval
				hms = EzConnectStatus.Instance.PumpSettings [(int)PumpSettingsEnum.TimeDoseOffTime].StringValue.Split (new Char [] { ':' });
				// hh
				pickerTimedDoseOffIntervalHours.SelectedIndex = int.Parse (hms [0]);
				// mm
				pickerTimedDoseOffIntervalMinutes.SelectedIndex = int.Parse (hms [1]);
				// ss
				pickerTimedDoseOffIntervalSeconds.SelectedIndex = int.Parse (hms [2]);

				// TimedDoseOverrideOnInterval
				hms = EzConnectStatus.Instance.PumpSettings [(int)PumpSettingsEnum.OverrideTDOnTime].StringValue.Split (new Char [] { ':' });
				// hh
				pickerTimedDoseOverrideOnIntervalHours.SelectedIndex = int.Parse (hms [0]);
				// mm
				pickerTimedDoseOverrideOnIntervalMinutes.SelectedIndex = int.Parse (hms [1]);
				// ss
				pickerTimedDoseOverrideOnIntervalSeconds.SelectedIndex = int.Parse (hms [2]);

				// TimedDoseOverrideOffInterval
				hms = EzConnectStatus.Instance.PumpSettings [(int)PumpSettingsEnum.OverrideTDOffTime].StringValue.Split (new Char [] { ':' });
				// hh
				pickerTimedDoseOverrideOffIntervalHours.SelectedIndex = int.Parse (hms [0]);
				// mm
				pickerTimedDoseOverrideOffIntervalMinutes.SelectedIndex = int.Parse (hms [1]);
				// ss
				pickerTimedDoseOverrideOffIntervalSeconds.SelectedIndex = int.Parse (hms [2]);

				// simplex so no sequence
				if (EzConnectStatus.Instance.IsSimplex)
						stackPumpingSequence.IsVisible = false;
				else
						stackPumpingSequence.IsVisible = true;

				// Demand
				if (EzConnectStatus.Instance.IsDemand) {
						// Demand mode hides the hh:mm:ss header and all four timed dose rows, and
						// Timed mode shows them. The picker values above are loaded in either
						// case.
						contentViewTimedDoseHHMMSS.IsVisible = false;
						stackTimedDoseOnInterval.IsVisible = false;
						stackTimedDoseOffInterval.IsVisible = false;
						stackTimedDoseOverrideOnInterval.IsVisible = false;
						stackTimedDoseOverrideOffInterval.IsVisible = false;
				} else {
						contentViewTimedDoseHHMMSS.IsVisible = true;
						stackTimedDoseOnInterval.IsVisible = true;
						stackTimedDoseOffInterval.IsVisible = true;
						stackTimedDoseOverrideOnInterval.IsVisible = true;
						stackTimedDoseOverrideOffInterval.IsVisible = true;
				}
		}

		/// <summary>
		/// Resets the buttons and pickers when we Disconnect from the pump
		/// </summary>
		private void ResetButtonsAndLabels ()
		{
				// "-" matches the placeholder text that the buttons carry in the XAML before data
				// arrives.
				buttonPumpingOperation.Text = "-";
				buttonPumpConfiguration.Text = "-";
				buttonPumpingDirection.Text = "-";
				buttonPumpingSequence.Text = "-";
						
				// An index of -1 clears each picker's selection, so no old interval stays on
				// screen while disconnected.
				pickerTimedDoseOnIntervalHours.SelectedIndex = -1;
				pickerTimedDoseOnIntervalMinutes.SelectedIndex = -1;
				pickerTimedDoseOnIntervalSeconds.SelectedIndex = -1;
						
				pickerTimedDoseOffIntervalHours.SelectedIndex = -1;
				pickerTimedDoseOffIntervalMinutes.SelectedIndex = -1;
				pickerTimedDoseOffIntervalSeconds.SelectedIndex = -1;
						
				pickerTimedDoseOverrideOnIntervalHours.SelectedIndex = -1;
				pickerTimedDoseOverrideOnIntervalMinutes.SelectedIndex = -1;
				pickerTimedDoseOverrideOnIntervalSeconds.SelectedIndex = -1;
						
				pickerTimedDoseOverrideOffIntervalHours.SelectedIndex = -1;
				pickerTimedDoseOverrideOffIntervalMinutes.SelectedIndex = -1;
				pickerTimedDoseOverrideOffIntervalSeconds.SelectedIndex = -1;
						
				// show all
				stackPumpingSequence.IsVisible = true;
				// With no settings loaded, all rows are made visible instead of following
				// IsSimplex and IsDemand.
				contentViewTimedDoseHHMMSS.IsVisible = true;
				stackTimedDoseOnInterval.IsVisible = true;
				stackTimedDoseOffInterval.IsVisible = true;
				stackTimedDoseOverrideOnInterval.IsVisible = true;
				stackTimedDoseOverrideOffInterval.IsVisible = true;
		}

		/// <summary>
		/// Changeds the timed dose on interval.
		/// </summary>
		private void ChangedTimedDoseOnInterval ()
		{
				// Total seconds = hours * 3600 + minutes * 60 + seconds, read straight from the
				// picker indexes. For example, 01:30:05 gives 3600 + 1800 + 5 = 5405, and the
				// largest value, 99:59:59, gives 359999.
				int nItem = 0;
				nItem = pickerTimedDoseOnIntervalHours.SelectedIndex * 3600;
				nItem += pickerTimedDoseOnIntervalMinutes.SelectedIndex * 60;
				nItem += pickerTimedDoseOnIntervalSeconds.SelectedIndex;
						
				// A zero total is raised to one second and the seconds picker moves to "01", so
				// the screen matches the value that is written.
				if (nItem == 0) {
						// can't send 00:00:00 so force it to 00:00:01
						nItem = 1;
						pickerTimedDoseOnIntervalSeconds.SelectedIndex = 1;
				}
					
				// this calls doFormatSecondsToText returns string value
				string stringValue = _app._CommManager.doFormatSecondsToText (nItem);

				// The formatted text is compared with the stored StringValue. Leaving a picker
				// without changing it writes nothing and raises no apply prompt. A different value
				// is stored and the apply flag is raised.
				if (stringValue != EzConnectStatus.Instance.PumpSettings [(int)PumpSettingsEnum.TimeDoseOnTime].StringValue) {
						EzConnectStatus.Instance.PumpSettings [(int)PumpSettingsEnum.TimeDoseOnTime].Value = stringValue;
						EzConnectStatus.Instance.OnNeedToApplySettings (true);
				}
		}

		/// <summary>
		/// Changeds the timed dose off interval.
		/// </summary>
		private void ChangedTimedDoseOffInterval ()
		{
				// Same conversion as ChangedTimedDoseOnInterval, but for TimeDoseOffTime. For
				// example, 00:00:00 becomes 1 second and writes the text formatted for 1.
				int nItem = 0;
				nItem = pickerTimedDoseOffIntervalHours.SelectedIndex * 3600;
				nItem += pickerTimedDoseOffIntervalMinutes.SelectedIndex * 60;
				nItem += pickerTimedDoseOffIntervalSeconds.SelectedIndex;
			
				if (nItem == 0) {
						// can't send 00:00:00 so force it to 00:00:01
						nItem = 1;
						pickerTimedDoseOffIntervalSeconds.SelectedIndex = 1;
				}
								
				// this calls doFormatSecondsToText returns string value
				string stringValue = _app._CommManager.doFormatSecondsToText (nItem);

				// As with the on interval, only text that differs from StringValue is stored and
				// flagged.
				if (stringValue != EzConnectStatus.Instance.PumpSettings [(int)PumpSettingsEnum.TimeDoseOffTime].StringValue) {
						EzConnectStatus.Instance.PumpSettings [(int)PumpSettingsEnum.TimeDoseOffTime].Value = stringValue;
						EzConnectStatus.Instance.OnNeedToApplySettings (true);
				}
		}

		/// <summary>
		/// Changeds the timed dose override on interval.
		/// </summary>
		private void ChangedTimedDoseOverrideOnInterval ()
		{
				// Same conversion for OverrideTDOnTime. For example, 00:02:30 gives 120 + 30 = 150
				// seconds.
				int nItem = 0;
				nItem = pickerTimedDoseOverrideOnIntervalHours.SelectedIndex * 3600;
				nItem += pickerTimedDoseOverrideOnIntervalMinutes.SelectedIndex * 60;
				nItem += pickerTimedDoseOverrideOnIntervalSeconds.SelectedIndex;
				
				if (nItem == 0) {
						// can't send 00:00:00 so force it to 00:00:01
						nItem = 1;
						pickerTimedDoseOverrideOnIntervalSeconds.SelectedIndex = 1;
				}
								
				// this calls doFormatSecondsToText returns string value
				string stringValue = _app._CommManager.doFormatSecondsToText (nItem);

				// An unchanged override on value leaves the table and the apply prompt untouched.
				if (stringValue != EzConnectStatus.Instance.PumpSettings [(int)PumpSettingsEnum.OverrideTDOnTime].StringValue) {
						EzConnectStatus.Instance.PumpSettings [(int)PumpSettingsEnum.OverrideTDOnTime].Value = stringValue;
						EzConnectStatus.Instance.OnNeedToApplySettings (true);
				}
		}

		/// <summary>
		/// Changeds the timed dose override off interval.
		/// </summary>
		private void ChangedTimedDoseOverrideOffInterval ()
		{
				// Same conversion for OverrideTDOffTime. For example, 02:00:00 gives 7200 seconds.
				int nItem = 0;
				nItem = pickerTimedDoseOverrideOffIntervalHours.SelectedIndex * 3600;
				nItem += pickerTimedDoseOverrideOffIntervalMinutes.SelectedIndex * 60;
				nItem += pickerTimedDoseOverrideOffIntervalSeconds.SelectedIndex;
			
				if (nItem == 0) {
						// can't send 00:00:00 so force it to 00:00:01
						nItem = 1;
						pickerTimedDoseOverrideOffIntervalSeconds.SelectedIndex = 1;
				}
								
				// this calls doFormatSecondsToText returns string value
				string stringValue = _app._CommManager.doFormatSecondsToText (nItem);

				// An unchanged override off value leaves the table and the apply prompt untouched.
				if (stringValue != EzConnectStatus.Instance.PumpSettings [(int)PumpSettingsEnum.OverrideTDOffTime].StringValue) {
						EzConnectStatus.Instance.PumpSettings [(int)PumpSettingsEnum.OverrideTDOffTime].Value = stringValue;
						EzConnectStatus.Instance.OnNeedToApplySettings (true);
				}
		}
}
}
