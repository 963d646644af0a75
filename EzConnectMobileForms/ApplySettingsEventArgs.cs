using System;
namespace EzConnectMobileForms
{
    /// <summary>
    /// For sharing "need to apply settings" flag from MainPage to Settings.
    /// </summary>
    public class ApplySettingsEventArgs : EventArgs
    {
        /// <summary>
        /// True when the settings page still has to apply pending settings.
        /// </summary>
        public bool     needToApplySettingsFlag;
    }
}
