/*
 * Declares members for a build version string and screen wake control.
 */
namespace EzConnectMobileForms
{
    public interface IAppResources
    {
        string GetBuildVersion();

        void KeepScreenOn();

        void LetScreenSleep();
    }
}
