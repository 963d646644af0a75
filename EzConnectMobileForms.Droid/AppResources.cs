/*
 * Android dependency service that reports the build version and switches the phone's
 * keep-screen-on flag.
 */
using System.Reflection;
using EzConnectMobile.Stubs;
using Xamarin.Forms;

[assembly: Dependency(typeof(EzConnectMobileForms.Droid.AppResources))]
namespace EzConnectMobileForms.Droid
{
    public class AppResources : IAppResources
    {
        public string GetBuildVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        }

        public void KeepScreenOn()
        {
            Phone.ScreenKeptOn = true;
        }

        public void LetScreenSleep()
        {
            Phone.ScreenKeptOn = false;
        }
    }
}
