/*
 * Command view model for a settings page's Load, Save, Cancel and Apply buttons. Load and Save
 * open SaveLoadSettingsPage modally in the matching mode, wrapped in a NavigationPage whose bar
 * colour comes from the "BarBackgroundColor" app resource. Cancel calls SettingsUpdated and raises
 * OnNeedToApplySettings with false. Apply writes the current settings to the device through the
 * app's communication manager.
 */
using System;
using Xamarin.Forms;
using System.Windows.Input;
using System.Threading.Tasks;

namespace EzConnectMobileForms
{
    public class SettingsPageButtonsViewModel
    {
        private App _app;
        private ContentPage _currentPage;

        public ICommand LoadSettingsCommand { get; private set; }
        public ICommand SaveSettingsCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand ApplyCommand { get; private set; }

        public SettingsPageButtonsViewModel(App app, ContentPage currentPage)
        {
            _app = app;
            _currentPage = currentPage;

            LoadSettingsCommand = new Xamarin.Forms.Command(LoadSettings);
            SaveSettingsCommand = new Xamarin.Forms.Command(SaveSettings);
            CancelCommand = new Xamarin.Forms.Command(Cancel);
            ApplyCommand = new Xamarin.Forms.Command(Apply);
        }

        private void LoadSettings()
        {
            _currentPage.Navigation.PushModalAsync(new NavigationPage(new SaveLoadSettingsPage(_app, false))
            {
                BarBackgroundColor = Color.FromHex((string)GetResourceValue("BarBackgroundColor"))
            });
        }

        private void SaveSettings()
        {
            _currentPage.Navigation.PushModalAsync(new NavigationPage(new SaveLoadSettingsPage(_app, true))
            {
                BarBackgroundColor = Color.FromHex((string)GetResourceValue("BarBackgroundColor"))
            });
        }

        private void Cancel()
        {
            EzConnectStatus.Instance.SettingsUpdated();
            EzConnectStatus.Instance.OnNeedToApplySettings(false);
        }

        /// <summary>
        /// Calls WriteDataEvent, then polls CommLock every 100 ms until it is released, and holds
        /// LoadingData true while writing. Pump settings are written only when their string value
        /// differs from the matching entry in EzConnectSettings. CLevel settings are all written. A
        /// failed write sets writeError but does not stop the remaining writes. Afterwards it
        /// resets the operating mode and sets LoadDataFlag.
        /// </summary>
        private async void Apply()
        {
            bool writeError = false;

            _app._CommManager.WriteDataEvent();

            while (_app._CommManager.CommLock)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(100));
            }
            _app._CommManager.LoadingData = true;

            foreach (SettingItem setting in EzConnectStatus.Instance.PumpSettings)
            {
                if (EzConnectStatus.Instance.EzConnectSettings.GetSettingByRegisterEnum(setting.SettingId).StringValue != setting.StringValue)
                {
                    if (!await _app._CommManager.Write((int)setting.SettingId, setting.Value))
                    {
                        writeError = true;
                    }
                }
            }
            foreach (SettingItem setting in EzConnectStatus.Instance.CLevelSettings)
            {
                if(!await _app._CommManager.Write((int)setting.SettingId, setting.Value))
                {
                    writeError = true;
                }
            }

            await _app._CommManager.ResetOperatingMode();

            _app._CommManager.LoadDataFlag = true;
            _app._CommManager.LoadingData = false;

            if (writeError)
            {
                await _currentPage.DisplayAlert("Error Writing Settings", "Loading Current Data", "OK");
            }
        }

        /// <summary>
        /// Returns null when the key is absent, because TryGetValue leaves the out value null.
        /// </summary>
        private Object GetResourceValue(string keyName)
        {
            object value;
            Application.Current.Resources.TryGetValue(keyName, out value);
            return value;
        }
    }
}
