using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace EzConnectMobileForms
{
    public class StatusPageButtonsViewModel
    {
        App _app;
        ContentPage _currentPage;

        // Command for sync clock
        public ICommand SyncClockCommand { private set; get; }

        // Command for downloading log
        public ICommand DownloadLogCommand { private set; get; }

        // Command for pump 1 HOA
        public ICommand Pump1HOACommand { private set; get; }

        // Command for pump 1 minutes
        public ICommand Pump1RunMinutesCommand { private set; get; }

        // Command for pump 1 cycle count
        public ICommand Pump1CycleCountCommand { private set; get; }

        // Command for pump 2 HOA
        public ICommand Pump2HOACommand { private set; get; }

        // Command for pump 2 minutes
        public ICommand Pump2RunMinutesCommand { private set; get; }

        // Command for pump 2 cycle count
        public ICommand Pump2CycleCountCommand { private set; get; }

        public StatusPageButtonsViewModel(App app, ContentPage currentPage)
        {
            _app = app;
            _currentPage = currentPage;

            // Register commands
            SyncClockCommand = new Command(this.SyncClock);
            DownloadLogCommand = new Command(this.DownloadLog);
            Pump1HOACommand = new Command(this.Pump1HOA);
            Pump1RunMinutesCommand = new Command(this.Pump1RunMinutes);
            Pump1CycleCountCommand = new Command(this.Pump1CycleCount);
            Pump2HOACommand = new Command(this.Pump2HOA);
            Pump2RunMinutesCommand = new Command(this.Pump2RunMinutes);
            Pump2CycleCountCommand = new Command(this.Pump2CycleCount);
        }

        private void SyncClock()
        {
            // This only raises a request flag; the sync happens wherever _CommManager acts on it.
            _app._CommManager.SyncClock = true;
        }

        private void DownloadLog()
        {
            // Show the log download page
            _currentPage.Navigation.PushModalAsync(new NavigationPage(new DownloadLogPage(_app, _app._logDownloadable))
            {
                BarBackgroundColor = Color.FromHex((string)GetResourceValue("BarBackgroundColor"))
            });
        }

        /// <summary>
        /// The handler is async void because it is bound to a Command. An exception thrown after an
        /// await is not returned to the caller.
        /// </summary>
        private async void Pump1HOA()
        {
            string cancelButtonText = null;
            // Only tablets get a destructive button, and it also reads "Cancel", so it lands in
            // the same cancel case as the real cancel button. On other devices it stays null and
            // no extra button is shown.
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                cancelButtonText = "Cancel";
            }

            string[] buttonArray = { "Off", "Hand", "Auto" };

            // Show an action sheet with hand-off-auto options
            string action = await _currentPage.DisplayActionSheet("Select the HOA State", "Cancel", cancelButtonText, buttonArray);
            // DisplayActionSheet returns the text of the tapped button. It can also return null if
            // the sheet is dismissed some other way. Anything that is not Off, Hand or Auto falls
            // to default and sends nothing.
            switch (action)
            {
                case "Off":
                    // Send off mode to the pump
                    _app._CommManager.Pump1HOAToWrite = (int)PumpHoaEnum.Off;
                    // The HOA value is set before the flag so that the flag is only raised once
                    // the value it covers is in place.
                    _app._CommManager.SendHOA = true;

                    break;

                case "Hand":
                    // The threshold check runs before the confirmation. A refused Hand request
                    // shows only the refusal alert and never writes a state.
                    if(!await HOAstateCLevelStopThresholdCheck())
                    {
                        // Confirm if they want to set it to hand
                        if (await _currentPage.DisplayAlert("Hand HOA State", "Are you sure you want to turn the pump on continuously?", "Yes", "No"))
                        {
                            // Send hand mode to the pump
                            _app._CommManager.Pump1HOAToWrite = (int)PumpHoaEnum.Hand;
                            _app._CommManager.SendHOA = true;
                        }
                    }
                    break;

                case "Auto":
                    // Send auto mode to the pump
                    _app._CommManager.Pump1HOAToWrite = (int)PumpHoaEnum.Auto;
                    _app._CommManager.SendHOA = true;

                    break;

                case "Cancel":
                default:
                    // Just cancel the prompt
                    break;
            }
        }

        /// <summary>
        /// Nothing is erased unless the user answers Yes.
        /// </summary>
        private async void Pump1RunMinutes()
        {
            // Confirm if they want to erase the pump minutes
            if (await _currentPage.DisplayAlert("Erase Pump 1 Run Time", "This will permanently erase the pump's runtime.  Are you sure you want to erase it?", "Yes", "No"))
            {
                // Send the erase command
                _app._CommManager.ErasePump1RunTime = true;
            }
        }

        private async void Pump1CycleCount()
        {
            // Confirm if they want to erase the cycle count
            if (await _currentPage.DisplayAlert("Erase Pump 1 Cycle Count", "This will permanently erase the pump's cycle count.  Are you sure you want to erase it?", "Yes", "No"))
            {
                // Send the erase command
                _app._CommManager.ErasePump1CycleCount = true;
            }
        }

        /// <summary>
        /// Mirrors Pump1HOA but writes Pump2HOAToWrite. The values are 0 for off, 1 for hand and 2
        /// for auto.
        /// </summary>
        private async void Pump2HOA()
        {
            string cancelButtonText = null;
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                cancelButtonText = "Cancel";
            }

            string[] buttonArray = { "Off", "Hand", "Auto" };

            // Show an action sheet with hand-off-auto options
            string action = await _currentPage.DisplayActionSheet("Select the HOA State", "Cancel", cancelButtonText, buttonArray);
            switch (action)
            {
                case "Off":
                    // Send off mode to the pump
                    _app._CommManager.Pump2HOAToWrite = (int)PumpHoaEnum.Off;
                    // The HOA value is set before the flag, as in the pump 1 handler. This shares
                    // the same SendHOA flag as pump 1.
                    _app._CommManager.SendHOA = true;

                    break;

                case "Hand":
                    if (!await HOAstateCLevelStopThresholdCheck())
                    {
                        // Confirm if they want to set it to hand
                        if (await _currentPage.DisplayAlert("Hand HOA State", "Are you sure you want to turn the pump on continuously?", "Yes", "No"))
                        {
                            // Send hand mode to the pump
                            _app._CommManager.Pump2HOAToWrite = (int)PumpHoaEnum.Hand;
                            _app._CommManager.SendHOA = true;
                        }
                    }
                    break;

                case "Auto":
                    // Send auto mode to the pump
                    _app._CommManager.Pump2HOAToWrite = (int)PumpHoaEnum.Auto;
                    _app._CommManager.SendHOA = true;

                    break;

                case "Cancel":
                default:
                    // Just cancel the prompt
                    break;
            }
        }

        private async void Pump2RunMinutes()
        {
            // Confirm if they want to erase the pump minutes
            if (await _currentPage.DisplayAlert("Erase Pump 2 Run Time", "This will permanently erase the pump's runtime.  Are you sure you want to erase it?", "Yes", "No"))
            {
                // Send the erase command
                _app._CommManager.ErasePump2RunTime = true;
            }
        }

        private async void Pump2CycleCount()
        {
            // Confirm if they want to erase the cycle count
            if (await _currentPage.DisplayAlert("Erase Pump 2 Cycle Count", "This will permanently erase the pump's cycle count.  Are you sure you want to erase it?", "Yes", "No"))
            {
                // Send the erase command
                _app._CommManager.ErasePump2CycleCount = true;
            }
        }

        /// <summary>
        /// This returns null when the key is missing from the application resources. In DownloadLog
        /// that null is passed to Color.FromHex.
        /// </summary>
        private object GetResourceValue(string keyName)
        {
            object value;
            Application.Current.Resources.TryGetValue(keyName, out value);
            return value;
        }

        /// <summary>
        /// Returns true when Hand must be refused; the alert has already been shown to the user in
        /// that case. The limit depends on the pumping direction. When emptying the pond, a level
        /// below the stop level blocks Hand. When filling, a level above it blocks Hand. A level
        /// exactly equal to the stop level is allowed in both directions.
        /// </summary>
        private async Task<bool> HOAstateCLevelStopThresholdCheck()
        {
            // The stop level is parsed with the current culture, while the C-level below is parsed
            // with the invariant culture.
            double stopLevel = double.Parse(EzConnectStatus.Instance.EzConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.StopLevel).Value.ToString());
            string cLevelString = EzConnectStatus.Instance.EzConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.CLevelFreq).StringValue;

            if ((UnitsOfMeasureEnum)EzConnectStatus.Instance.EzConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.SensorUnits).Value == UnitsOfMeasureEnum.TenthsOfInches)
            {
                // In tenths-of-inches units the C-level string has its last digit moved behind a
                // decimal point, so "123" becomes "12.3". A one-character string becomes ".5",
                // which still parses. An empty string makes Insert throw.
                cLevelString = cLevelString.Insert(cLevelString.Length - 1, ".");
            }

            // The invariant culture keeps the "." inserted above as the decimal separator whatever
            // the device locale is.
            double cLevel = double.Parse(cLevelString, CultureInfo.InvariantCulture);

            if((PumpingDirectionEnum)EzConnectStatus.Instance.EzConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.PumpDirection).Value == PumpingDirectionEnum.Down)
            {
                // Pump draining pond
                if(cLevel < stopLevel)
                {
                    await _currentPage.DisplayAlert("Hand HOA State", "You can't turn on the pump because the C-Level is below the stop level.", "OK");
                    return true;
                }
            }
            else
            {
                // Pump filling pond
                if(cLevel > stopLevel)
                {
                    await _currentPage.DisplayAlert("Hand HOA State", "You can't turn on the pump because the C-Level is above the stop level.", "OK");
                    return true;
                }
            }
            return false;
        }

    }
}
