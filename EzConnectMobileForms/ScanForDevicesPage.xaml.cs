/*
 * Modal page that scans for devices through the app's communication manager, lets the user pick
 * one, takes a six-digit PIN and reports connection progress until settings are loaded. It
 * subscribes to ScanTimeout and ConnectionStateChanged in the constructor and unsubscribes when
 * the page disappears. Picking a device stops the scan and swaps the list for a password panel; a
 * stored password connects at once. While a connection attempt runs, _disableBackAndScanButton
 * blocks Back and Scan and the screen is kept on. After a successful load the app switches pages
 * and this page closes.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EzConnectMobileForms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScanForDevicesPage : ContentPage
    {
        private App _app;
        /// <summary>
        /// Set when a list item is picked, then read by SetUpPasswordView and EnterPassword.
        /// </summary>
        private ConnectionInfo _selectedConnection;
        /// <summary>
        /// True from EnterPassword until a failure, success or default connection state. While it
        /// is set, the Back and Scan handlers do nothing, so an attempt in progress is not
        /// disconnected or rescanned.
        /// </summary>
        private bool _disableBackAndScanButton;

        public ScanForDevicesPage(App app)
        {
            InitializeComponent();

            _app = app;
            // Bound directly to the manager's collection, so devices appear as the scan discovers
            // them.
            listView.ItemsSource = _app._CommManager._discoveredConnections;

            _app._CommManager.ScanTimeout += OnScanTimeout;
            _app._CommManager.ConnectionStateChanged += OnConnectionStateChanged;
            _app._CommManager.StartScanningForDevices();

            //setup button clicks
            buttonBack.Clicked += async (sender, e) =>
            {
                if (!_disableBackAndScanButton)
                {
                    // Back disconnects before closing, so leaving never keeps a half-open
                    // connection from this page.
                    _app._CommManager.DisconnectFromDevice();
                    await Navigation.PopModalAsync();
                }
            };

            buttonScanAll.Clicked += (sender, e) =>
            {
                if (!_disableBackAndScanButton)
                {
                    // Scan All also returns from the password panel to the device list.
                    listView.IsVisible = true;
                    stackPassword.IsVisible = false;
                    _app._CommManager.StartScanningForDevices();
                }                
            };

            listView.ItemSelected += (sender, e) =>
            {
                // Clearing the selection below raises ItemSelected again with null; this guard
                // ignores that call.
                if (((ListView)sender).SelectedItem == null)
                    return; //ignore touches on selected background color

                // Scanning stops before any connection attempt begins.
                _app._CommManager.StopScanningForDevices();

                _selectedConnection = e.SelectedItem as ConnectionInfo;
                SetUpPasswordView();
                listView.IsVisible = false;
                stackPassword.IsVisible = true;

                //if password has already been filled in perform auto connect
                if (_selectedConnection.Password != null)
                {
                    EnterPassword();
                }

                ((ListView)sender).SelectedItem = null; //de-select touched item to go back to normal background color
            };

            buttonEnterPassword.Clicked += (sender, e) =>
            {
                EnterPassword();
            };

            entryPassword.TextChanged += (sender, e) =>
            {
                // Caps input at 6 characters by restoring the previous value. Typing a seventh
                // digit reverts to the six-digit text.
                if (entryPassword.Text != null && entryPassword.Text.Length > 6)
                {
                    entryPassword.Text = e.OldTextValue;
                }
            };
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            UnsubscribeFromEvents();
        }

        /// <summary>
        /// Runs when a scan times out. With nothing found it offers a rescan or closes the page;
        /// otherwise it only informs the user, who can then pick a device.
        /// </summary>
        private async void OnScanTimeout(object sender, EventArgs e)
        {
            // nothing discovered after scan, scan again or exit page
            if (_app._CommManager._discoveredConnections.Count == 0)
            {
                if (await DisplayAlert("Bluetooth Scan Timeout", "No panels detected.", "Scan Again", "Cancel"))
                {
                    _app._CommManager.StartScanningForDevices();
                }
                else
                {
                    await Navigation.PopModalAsync();
                }
            }
            else
            {
                //else scan timed out and panel was discovered, let user exit screen
                await DisplayAlert("Bluetooth Scan Timeout", "", "OK");
            }
        }

        private async void OnConnectionStateChanged(object sender, ConnectionStateEventArgs e)
        {
            // UI updates are posted to the main thread, because Xamarin.Forms views may only be
            // changed there.
            Device.BeginInvokeOnMainThread(async () =>
            {
                switch (e.connectionState)
                {
                    // Failure states restore the controls, release the Back and Scan block and let
                    // the screen sleep before showing the reason.
                    case ConnectionState.DisconnectedIncorrectPasswordSequence:
                        buttonEnterPassword.IsEnabled = true;
                        entryPassword.IsEnabled = true;
                        StackIndicator.IsVisible = false;
                        _disableBackAndScanButton = false;
                        DependencyService.Get<IAppResources>().LetScreenSleep();

                        await DisplayAlert("Incorrect PIN", "Incorrect number sequence.", "OK");

                        break;
                    case ConnectionState.DisconnectedError:
                        buttonEnterPassword.IsEnabled = true;
                        entryPassword.IsEnabled = true;
                        StackIndicator.IsVisible = false;
                        _disableBackAndScanButton = false;
                        DependencyService.Get<IAppResources>().LetScreenSleep();

                        await DisplayAlert("Error, Disconnected!", e.error.ToString(), "OK");

                        break;
                    // Progress states only update the indicator text and keep the controls
                    // disabled.
                    case ConnectionState.Connecting:
                        labelIndicator.Text = "Connecting...";
                        StackIndicator.IsVisible = true;
                        break;
                    case ConnectionState.ConnectedPasswordVerified:
                        labelIndicator.Text = "Connected Password Verified...";
                        StackIndicator.IsVisible = true;
                        break;
                    case ConnectionState.ConnectedWritingData:
                        labelIndicator.Text = "Writing Current Settings...";
                        StackIndicator.IsVisible = true;
                        break;
                    case ConnectionState.ConnectedLoadingData:
                        labelIndicator.Text = "Loading Current Settings...";
                        StackIndicator.IsVisible = true;
                        break;
                    // Controls are restored before the page switch, because this page is popped
                    // right after.
                    case ConnectionState.ConnectedLoadingDataSuccessful:
                        buttonEnterPassword.IsEnabled = true;
                        entryPassword.IsEnabled = true;
                        StackIndicator.IsVisible = false;
                        _disableBackAndScanButton = false;
                        DependencyService.Get<IAppResources>().LetScreenSleep();

                        //switch to main settings page and destroy scan for devices page
                        _app.SwitchToPage2();
                        await Navigation.PopModalAsync();
                        break;
                    // Any other state is treated as unexpected: it resets the controls and
                    // disconnects.
                    default:
                        buttonEnterPassword.IsEnabled = true;
                        entryPassword.IsEnabled = true;
                        StackIndicator.IsVisible = false;
                        _disableBackAndScanButton = false;
                        DependencyService.Get<IAppResources>().LetScreenSleep();

                        _app._CommManager.DisconnectFromDevice();
                        break;
                }
            });
        }

        /// <summary>
        /// Colours the marker by stored state, with one colour for Authorized, one for Favorite and
        /// a third for any other state, then shows the device details.
        /// </summary>
        private void SetUpPasswordView()
        {
            Color tempColor;
            if (_selectedConnection.StoredConnectionState == StoredConnectionState.Authorized)
            {
                tempColor = Color.FromHex("95C940");
            }
            else if (_selectedConnection.StoredConnectionState == StoredConnectionState.Favorite)
            {
                tempColor = Color.FromHex("007AFF");
            }
            else
            {
                tempColor = Color.FromHex("FF4040");
            }

            ConnColor.BackgroundColor = tempColor;

            ConnEnteredDeviceName.Text = _selectedConnection.EnteredDeviceName;

            ConnDeviceName.Text = _selectedConnection.Device.Name;

            ConnDeviceID.Text = _selectedConnection.Device.Id.ToString();

            // Prefills any stored password, which may be null.
            entryPassword.Text = _selectedConnection.Password;
        }

        /// <summary>
        /// Disables the inputs first so the user cannot submit twice. Only a text of exactly 6
        /// characters connects; the outcome then arrives through OnConnectionStateChanged. Anything
        /// shorter or null, such as "12345", shows an alert and undoes the disabling.
        /// </summary>
        private async void EnterPassword()
        {
            buttonEnterPassword.IsEnabled = false;
            entryPassword.IsEnabled = false;
            _disableBackAndScanButton = true;

            DependencyService.Get<IAppResources>().KeepScreenOn();

            if (entryPassword.Text != null && entryPassword.Text.Length == 6)
            {
                _selectedConnection.Password = entryPassword.Text;
                _app._CommManager.LoadDataFlag = true;
                _app._CommManager.ConnectToDevice(_selectedConnection);
            }
            else
            {
                await DisplayAlert("Incorrect PIN", "Please enter 6 digits.", "OK");
                DependencyService.Get<IAppResources>().LetScreenSleep();
                buttonEnterPassword.IsEnabled = true;
                entryPassword.IsEnabled = true;
                _disableBackAndScanButton = false;
            }
        }

        /// <summary>
        /// Must mirror the subscriptions made in the constructor, so the manager does not keep
        /// calling handlers on a closed page.
        /// </summary>
        private void UnsubscribeFromEvents()
        {
            _app._CommManager.ScanTimeout -= OnScanTimeout;
            _app._CommManager.ConnectionStateChanged -= OnConnectionStateChanged;
        }
    }
}
