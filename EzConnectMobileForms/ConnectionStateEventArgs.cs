using System;

namespace EzConnectMobileForms
{
    /// <summary>
    /// For sharing device connect/disconnect state information from MainPage to others.
    /// </summary>
    public class ConnectionStateEventArgs : EventArgs
    {
        public ConnectionState      connectionState;
		/// <summary>
		/// Set alongside connectionState so listeners can tell why a state change happened.
		/// </summary>
		public ConnectionStateErrors error;
    }
}
