/*
 * Displays and controls the connection to a panel through the app's shared communication manager,
 * whose events the constructor subscribes to. Connection-state events are posted to the main
 * thread and set the status label, which of the connect, disconnect and rename controls are
 * enabled, and a status popup. Any state not matched by a connecting or connected case resets the
 * controls and sends the app back to its first page. Packet-statistics events fill four counters,
 * the connect button opens a modal device scan, and renaming compares the entry with the manager's
 * stored name before asking for confirmation.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XLabs.Forms.Controls;

namespace EzConnectMobileForms
{
    public partial class PanelConnectionPage : ContentPage
    {
        /// <summary>
        /// Shared app instance; its communication manager supplies all connection state and the
        /// stored panel name.
        /// </summary>
        App _app;

        public PanelConnectionPage(App app)
        {
            InitializeComponent();

            _app = app;

            _app._CommManager.ConnectionStateChanged += OnConnectionStateChanged; ;
            _app._CommManager.PacketErrorsUpdated += OnPacketErrorsUpdated;

            // The page starts in the disconnected layout; later state events from the manager
            // overwrite it.
            InitButtonsAndLabels();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height); //must be called
            double fontSizeMedium;
            double fontSizeLarge;

            // Named sizes are looked up on every layout pass, so the labels follow rotation: 568
            // by 320 is landscape with height at most 320, giving medium fonts and a vertical
            // stack, while 320 by 568 gives large fonts and a horizontal stack.
            fontSizeMedium = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
            fontSizeLarge = Device.GetNamedSize(NamedSize.Large, typeof(Label));
            if (width > height) // iPhone is Landscape, Android is Landscape or Portrait
            {
                if (height <= 320) // iPhone
                {
                    labelConnStatusStatic.FontSize = fontSizeMedium;
                    labelConnStatus.FontSize = fontSizeMedium;
                }
                else
                {
                    labelConnStatusStatic.FontSize = fontSizeLarge;
                    labelConnStatus.FontSize = fontSizeLarge;
                }
                stackMain.Orientation = StackOrientation.Vertical;
            }
            else // iPhone is Portrait
            {
                labelConnStatusStatic.FontSize = fontSizeLarge;
                labelConnStatus.FontSize = fontSizeLarge;
                stackMain.Orientation = StackOrientation.Horizontal;
            }
        }

        private async void OnConnectionStateChanged(object sender, ConnectionStateEventArgs e)
        {
            // Control changes are posted to the main thread because Xamarin.Forms views must be
            // changed there.
            Device.BeginInvokeOnMainThread(async () =>
            {
                switch (e.connectionState)
                {
                // All three connected states share one layout: connect is disabled, disconnect and
                // renaming are enabled, the entry is reloaded from the stored name and the popup
                // is hidden.
                case ConnectionState.Connected:
                case ConnectionState.ConnectedPasswordVerified:
                case ConnectionState.ConnectedLoadingDataSuccessful:
                    labelConnStatus.Text = "Connected";
                    labelConnStatus.TextColor = Color.FromHex("007AFF");
                    buttonConnect.IsEnabled = false;
                    buttonDisconnect.IsEnabled = true;
                    buttonRenamePanel.IsEnabled = true;
                    entryRenamePanel.IsEnabled = true;
                    entryRenamePanel.Text = _app._CommManager.GetEnteredDeviceName();
                    StatusPopup.IsVisible = false;
                    break;
                // While connecting, every button and the entry are disabled and the popup shows
                // progress.
                case ConnectionState.Connecting:
                    labelConnStatus.Text = "Connecting...";
                    labelConnStatus.TextColor = Color.FromHex("FF7700");
                    buttonConnect.IsEnabled = false;
                    buttonDisconnect.IsEnabled = false;
                    buttonRenamePanel.IsEnabled = false;
                    entryRenamePanel.IsEnabled = false;
                    entryRenamePanel.Text = _app._CommManager.GetEnteredDeviceName();
                    labelStatusPopup.Text = "Connecting...";
                    StatusPopup.IsVisible = true;
                    break;
                // During data transfer, disconnect is blocked but renaming stays available; the
                // popup stays visible until a connected state or a reset hides it.
                case ConnectionState.ConnectedWritingData:
                case ConnectionState.ConnectedLoadingData:
                    labelConnStatus.Text = "Data Activity...";
                    labelConnStatus.TextColor = Color.FromHex("FF7700");
                    buttonConnect.IsEnabled = false;
                    buttonDisconnect.IsEnabled = false;
                    buttonRenamePanel.IsEnabled = true;
                    entryRenamePanel.IsEnabled = true;
                    entryRenamePanel.Text = _app._CommManager.GetEnteredDeviceName();
                    labelStatusPopup.Text = "Data Activity...";
                    StatusPopup.IsVisible = true;
                    break;
                // Controls are reset first, the error text is shown, and the app switches to its
                // first page only after the alert is dismissed.
                case ConnectionState.DisconnectedError:
                    InitButtonsAndLabels();
                    await DisplayAlert("Error, Disconnected!", e.error.ToString(), "OK");
                    _app.SwitchToPage1();
                    break;
                // Any other state resets the page and returns to the first page without an alert.
                default:
                    InitButtonsAndLabels();
                    _app.SwitchToPage1();
                    break;
                }
            });
        }

        private void OnPacketErrorsUpdated(object sender, PacketErrorsEventArgs e)
        {
            // Counts are shown as plain integers; the success ratio is scaled to a whole percent,
            // so 0.876 becomes 87.6 and is formatted as 88.
            labelPacketsSent.Text = e.packetsSentCount.ToString();
            labelPacketsFailed.Text = e.packetsFailedCount.ToString();
            labelPacketsReceived.Text = e.packetsReceivedCount.ToString();
            labelPercentSuccess.Text = (e.packetsPercentSuccess * 100).ToString("F0");
        }

        //No need to connect event, done in XAML
        private void OnConnect(object sender, EventArgs e)
        {
            // Counters are cleared and any attempt in progress is cancelled before scanning, so a
            // new connection starts from zero counts.
            _app._CommManager.ClearPacketStatus();
            _app._CommManager.CancelConnectionAttempt();
            // ScanForDevicesPage does filtering of discovered devices
            Navigation.PushModalAsync(new NavigationPage(new ScanForDevicesPage(_app)) { BarBackgroundColor = Color.FromHex((string)GetResourceValue("BarBackgroundColor")) });
        }
        private void OnDisconnect(object sender, EventArgs e)
        {
            // The controls are not changed here; they change only through state events from the
            // manager.
            _app._CommManager.DisconnectFromDevice();
        }

        private async void OnRenamePanel(object sender, EventArgs e)
        {
            // An unchanged name gets a hint, a confirmed change is written to the manager, and
            // declining puts the stored name back into the entry.
            if (_app._CommManager.GetEnteredDeviceName() == entryRenamePanel.Text)
            {
                await DisplayAlert("Panel name not changed", "Edit text entry box to the right of the (Rename Panel) Button.", "OK");
            }
            else if (await DisplayAlert("Panel Name", "Are you sure you want to rename the Panel to (" + entryRenamePanel.Text + ")?", "Yes", "No"))
            {
                _app._CommManager.SetEnteredDeviceName(entryRenamePanel.Text);
            }
            else
            {
                entryRenamePanel.Text = _app._CommManager.GetEnteredDeviceName();
            }
        }

        private object GetResourceValue(string keyName)
        {
            object returnValue;
            // TryGetValue leaves the out value at its default, so a missing key returns null.
            Application.Current.Resources.TryGetValue(keyName, out returnValue);
            return returnValue;
        }

        private void InitButtonsAndLabels()
        {
            // Disconnected layout: only connect is enabled, the rename entry is emptied and the
            // popup hidden; used at startup and for every state without its own connected or
            // connecting case.
            labelConnStatus.Text = "Disconnected";
            labelConnStatus.TextColor = Color.FromHex("FF4040");
            buttonConnect.IsEnabled = true;
            buttonDisconnect.IsEnabled = false;
            buttonRenamePanel.IsEnabled = false;
            entryRenamePanel.IsEnabled = false;
            entryRenamePanel.Text = null;
            StatusPopup.IsVisible = false;
        }
    }
}
