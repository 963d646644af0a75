using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EzConnectMobileForms
{
    public partial class PumpStatusPage : ContentPage
    {
        App _app;

        public PumpStatusPage(App app)
        {
            InitializeComponent();

            _app = app;
            // The view model receives this page as well as the app, so its commands can act on
            // this page.
            BindingContext = new StatusPageButtonsViewModel(_app, this);  // This sets the commands on the pump control buttons

            // The buttons stay locked until a connected state arrives through
            // OnConnectionStateChanged.
            EnableButtons(false);  // disable the pump control buttons until the configuration packets have been processed

            // Trigger for new data
            EzConnectStatus.Instance.DataChanged += OnPacketDataUpdated;
            _app._CommManager.ConnectionStateChanged += OnConnectionStateChanged;
        }


        /// <summary>
        /// Triggered when the OS changes screen sizes or orientations.   Use this to grow/shrink objects as needed.
        /// </summary>
        /// <param name="width">Screen Width</param>
        /// <param name="height">Screen Height</param>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Equal width and height counts as portrait.
            if (width > height)  // Landscape mode
                stackMain.Orientation = StackOrientation.Horizontal;
            else
                stackMain.Orientation = StackOrientation.Vertical;


            // Labels need a specific width in Android.  With Orientation Horizontal,grow them
            if (width > height)
            { 
                // This is a workaround for an Android bug (https://bugzilla.xamarin.com/show_bug.cgi?id=31440)
                // It works with the Galaxy S5 (width=480), but not the Nexus 7 tablet (width=800).
                if (width == 480)
                {
                    // The fixed 150 applies only when the width is exactly 480. Every other
                    // landscape width uses the full page width.
                    labelPump1RunMinutes.WidthRequest = 150;
                    labelPump2RunMinutes.WidthRequest = 150;
                }
                else
                {
                    labelPump1RunMinutes.WidthRequest = width;
                    labelPump2RunMinutes.WidthRequest = width;
                }
            }
            else
            {
                labelPump1RunMinutes.WidthRequest = width;
                labelPump2RunMinutes.WidthRequest = width;
            }

        }



        /// <summary>
        /// Triggered when the EzConnect Status Class has been updated with new Password / Status packet values.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void OnPacketDataUpdated(object sender, EventArgs e)
        {
            // load up the pump button labels and app colors with the new status

            // Pump 1
            labelPump1Status.Text = EzConnectStatus.Instance.Pump1Status[0].StringValue;
            // The status array order is fixed: 0 status, 1 hand/off/auto mode, 2 run minutes, 3
            // cycle count. It must hold at least four entries.
            buttonPump1HOA.Text = EzConnectStatus.Instance.Pump1Status[1].StringValue;
            buttonPump1RunMinutes.Text = EzConnectStatus.Instance.Pump1Status[2].StringValue;
            buttonPump1CycleCount.Text = EzConnectStatus.Instance.Pump1Status[3].StringValue;

            // The comparison is exact and case-sensitive. Any mode other than "OFF" or "HAND",
            // including an unexpected or empty string, gets the auto green.
            if (EzConnectStatus.Instance.Pump1Status[1].StringValue == "OFF")
                buttonPump1HOA.BackgroundColor = Color.Red;
            else if (EzConnectStatus.Instance.Pump1Status[1].StringValue == "HAND")
                buttonPump1HOA.BackgroundColor = Color.FromHex("FF9900");
            else
                buttonPump1HOA.BackgroundColor = Color.FromHex("95C940");

            // Hide Pump2 if the system is in Single mode
            if ((PumpConfigurationEnum)EzConnectStatus.Instance.EzConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.PumpConfig).Value == PumpConfigurationEnum.Simplex)
            {
                // While pump 2 is hidden, its labels keep whatever text they last had. They are
                // only refreshed in the dual-pump branch.
                stackPump2.IsVisible = false;
            }
            else
            {
                stackPump2.IsVisible = true;

                // Pump 2
                labelPump2Status.Text = EzConnectStatus.Instance.Pump2Status[0].StringValue;
                buttonPump2HOA.Text = EzConnectStatus.Instance.Pump2Status[1].StringValue;
                buttonPump2RunMinutes.Text = EzConnectStatus.Instance.Pump2Status[2].StringValue;
                buttonPump2CycleCount.Text = EzConnectStatus.Instance.Pump2Status[3].StringValue;

                if (EzConnectStatus.Instance.Pump2Status[1].StringValue == "OFF")
                    buttonPump2HOA.BackgroundColor = Color.Red;
                else if (EzConnectStatus.Instance.Pump2Status[1].StringValue == "HAND")
                    buttonPump2HOA.BackgroundColor = Color.FromHex("FF9900");
                else
                    buttonPump2HOA.BackgroundColor = Color.FromHex("95C940");
            }
        }



        /// <summary>
        /// Register this function as a handler for ConnectionState changes from the comm manager.
        /// This allows the UI to react to changes such as Connecting, Connected, ConnectError, etc
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void OnConnectionStateChanged(object sender, ConnectionStateEventArgs e)
        {
            // Connection state changes can arrive off the UI thread, so all control updates here
            // are marshalled to the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                switch (e.connectionState)
                {
                    case ConnectionState.Connecting:
                        // Popup status display
                        EnableButtons(false);
                        // Fields are blanked before the popup shows, so stale values from an
                        // earlier connection are never displayed with the controls disabled.
                        ResetButtonsAndLabels();
                        labelStatusPopup.Text = "Connecting...";
                        StatusPopup.IsVisible = true;
                        break;
                    
                    // Any connected state without active transfer unlocks the controls and hides
                    // the popup. The values remain "-" until the next data update.
                    case ConnectionState.Connected:
                    case ConnectionState.ConnectedPasswordVerified:
                    case ConnectionState.ConnectedLoadingDataSuccessful:
                        // Popup status display
                        EnableButtons(true);
                        StatusPopup.IsVisible = false;
                        break;

                    case ConnectionState.ConnectedLoadingData:
                    case ConnectionState.ConnectedWritingData:
                        // Popup status display
                        EnableButtons(false);
                        ResetButtonsAndLabels();
                        labelStatusPopup.Text = "Data Activity...";
                        StatusPopup.IsVisible = true;
                        break;

                    // Every other state, such as a connection error or disconnect, locks the
                    // controls and blanks the fields but shows no popup.
                    default:
                        EnableButtons(false);
                        ResetButtonsAndLabels();
                        StatusPopup.IsVisible = false;
                        break;

                }
            });
        }

        /// <summary>
        /// Reset the displayed Pump labels and buttons to a disconnected state.
        /// </summary>
        void ResetButtonsAndLabels()
        {
            // Pump 1
            labelPump1Status.Text = "-";
            buttonPump1HOA.Text = "-";
            buttonPump1RunMinutes.Text = "-";
            buttonPump1CycleCount.Text = "-";
            buttonPump1HOA.BackgroundColor = Color.Red;

            // Pump 2
            stackPump2.IsVisible = true;
            // Reset makes pump 2 visible again. It stays visible until the next data update reads
            // the pump configuration and possibly hides it.
            labelPump2Status.Text = "-";
            buttonPump2HOA.Text = "-";
            buttonPump2RunMinutes.Text = "-";
            buttonPump2CycleCount.Text = "-";
            buttonPump2HOA.BackgroundColor = Color.Red;

        }



        /// <summary>
        /// Enable / disable the pump control buttons
        /// </summary>
        /// <param name="Enabled">True = Enable pump control buttons</param>
        void EnableButtons(bool Enabled)
        {
            buttonPump1HOA.IsEnabled = Enabled;
            buttonPump1RunMinutes.IsEnabled = Enabled;
            buttonPump1CycleCount.IsEnabled = Enabled;

            // Pump 2 buttons follow the same enable state even when their stack is hidden in
            // single-pump mode.
            buttonPump2HOA.IsEnabled = Enabled;
            buttonPump2RunMinutes.IsEnabled = Enabled;
            buttonPump2CycleCount.IsEnabled = Enabled;
        }

    }
}
