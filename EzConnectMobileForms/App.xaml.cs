/*
 * Builds the app's root UI as a swipeable tabbed page of navigation pages and holds one
 * CommManager, with every page constructed with this App instance. Each tab swaps its icon when it
 * appears or disappears. OnStart binds bar colors to dynamic resources. OnSleep and OnResume share
 * two flags: sleep records whether a connection existed, waits out any log download, then
 * disconnects unless a resume has happened in the meantime, and resume reconnects if the link was
 * up before sleep and is down now.
 */
using System;
using System.CodeDom.Compiler;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using EzConnectMobileCore;
using XLabs.Forms.Controls;

using System.Threading.Tasks;

namespace EzConnectMobileForms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        public static string AppTheme { get; set; }

        /// <summary>
        /// Created once in the constructor; OnSleep and OnResume use it to check, drop and restore
        /// the device connection.
        /// </summary>
        public CommManager _CommManager;

        TabbedPage Tab;
        NavigationPage Page1;
        NavigationPage Page2;
        /// <summary>
        /// Always constructed, but added as a tab only on tablets; OnStart still sets its bar color
        /// on phones.
        /// </summary>
        NavigationPage Page2b;
        NavigationPage Page3;
        NavigationPage Page4;
        public bool _logDownloadable;
        /// <summary>
        /// Snapshot of the connection state taken in OnSleep and read in OnResume.
        /// </summary>
        bool _bWasConnected;

        /// <summary>
        /// OnSleep polls this once per second, so it must return to false before a sleeping app
        /// will disconnect.
        /// </summary>
        public bool _downloadingLog;
        /// <summary>
        /// Cleared at sleep and set at resume, so a sleep handler still waiting on a download can
        /// tell that the app came back.
        /// </summary>
        bool _resumeFlag;

        public App()
        {
            AppTheme = "light";

            // Must run before GetResourceValue, which reads the resources this loads.
            this.InitializeComponent();

            _CommManager = new CommManager();

            Tab = new ExtendedTabbedPage() { SwipeEnabled = true };
            Tab.SelectedTabColor = Color.FromHex((string)GetResourceValue("TabSelectedTabColor"));

            MainPage = Tab;

            Page1 = new NavigationPage(new PanelConnectionPage(this)) { Title = "Connection", IconImageSource ="TabBluetooth2White.png" } ;
            Tab.Children.Add(Page1);

            Page1.Appearing += (sender, e) => { Page1.IconImageSource = "TabBluetooth2White.png"; };
            Page1.Disappearing += (sender, e) => { Page1.IconImageSource = "TabBluetooth.png"; };

            Page2 = new NavigationPage(new StatusPageTablet(this)) { Title = "Status" , IconImageSource = "TabLevel.png"};

            Tab.Children.Add(Page2);
            Page2.Appearing += (sender, e) => { Page2.IconImageSource = "TabLevelFilled.png"; };
            Page2.Disappearing += (sender, e) => { Page2.IconImageSource = "TabLevel.png"; }; 

            Page2b = new NavigationPage(new PumpStatusPage(this)) { Title = "Pump Status", IconImageSource = "TabTimer.png" };

            if (Device.Idiom == TargetIdiom.Tablet)  
            {
                Tab.Children.Add(Page2b);
                Page2b.Appearing += (sender, e) => { Page2b.IconImageSource = "TabTimerFilled.png"; };
                Page2b.Disappearing += (sender, e) => { Page2b.IconImageSource = "TabTimer.png"; };
            }

            Page3 = new NavigationPage(new PumpSettingsPage(this)) { Title = "Pump", IconImageSource = "TabPump.png" };
            Tab.Children.Add(Page3);

            Page3.Appearing += (sender, e) => { Page3.IconImageSource = "TabPumpFilled.png"; };
            Page3.Disappearing += (sender, e) => { Page3.IconImageSource = "TabPump.png"; };

            Page4 = new NavigationPage(new LevelSettingsPage(this)) { Title = "Level", IconImageSource = "TabRuler.png" };
            Tab.Children.Add(Page4);

            Page4.Appearing += (sender, e) => { Page4.IconImageSource = "TabRulerFilled.png"; };
            Page4.Disappearing += (sender, e) => { Page4.IconImageSource = "TabRuler.png"; };

        }

        /// <summary>
        /// Returns null when the key is absent, because TryGetValue sets the out value to its
        /// default.
        /// </summary>
        private object GetResourceValue(string keyName)
        {
            object returnValue;
            Application.Current.Resources.TryGetValue(keyName, out returnValue);
            return returnValue;
        }

        public void SwitchToPage1()
        {
            Tab.CurrentPage = Page1;
        }

        public void SwitchToPage2()
        {
            Tab.CurrentPage = Page2;
        }

        public void SwitchToPage4()
        {
            Tab.CurrentPage = Page4;
        }


        protected override void OnStart()
        {
            Tab.SetDynamicResource(TabbedPage.BarBackgroundColorProperty, "TabBarTintColor");  // bug fix for background color not set at initialization
            // A dynamic resource follows later changes to the resource value, unlike a one-time
            // color assignment.
            Page1.SetDynamicResource(NavigationPage.BarBackgroundColorProperty, "BarBackgroundColor");
            Page2.SetDynamicResource(NavigationPage.BarBackgroundColorProperty, "BarBackgroundColor");
            Page2b.SetDynamicResource(NavigationPage.BarBackgroundColorProperty, "BarBackgroundColor");
            Page3.SetDynamicResource(NavigationPage.BarBackgroundColorProperty, "BarBackgroundColor");
            Page4.SetDynamicResource(NavigationPage.BarBackgroundColorProperty, "BarBackgroundColor");
        }

        /// <summary>
        /// Being async void, this returns to the platform at the first await while the download
        /// wait keeps running.
        /// </summary>
        protected async override void OnSleep()
        {
            // store BLE connection to be restored on return from sleep (without user starting app)
            _bWasConnected = _CommManager.IsConnected();
            _resumeFlag = false;

            if (_bWasConnected)
            {
                // if downloading log, wait for download to finish
                while (_downloadingLog) { await Task.Delay(1000); }
                // Example: sleep at 0 s during a download, resume at 3 s sets the flag, download
                // ends at 5 s; the loop exits and the disconnect is skipped.
                if (!_resumeFlag)
                {
                    _CommManager.DisconnectFromDevice();
                }
            }
        }


        protected override void OnResume()
        {
            _resumeFlag = true;

            // Reconnects both after the disconnect done in OnSleep and after a link lost some
            // other way while asleep.
            if (_bWasConnected && !_CommManager.IsConnected())
            {
                _CommManager.ReconnectToDevice();
            }

        }




    }
}
