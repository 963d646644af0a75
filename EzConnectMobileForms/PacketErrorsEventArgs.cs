using System;

namespace EzConnectMobileForms
{
	/// <summary>
	/// For sharing Packet Error information from MainPage to others.
	/// </summary>
    public class PacketErrorsEventArgs : EventArgs
    {
        public int      packetsSentCount;
        public int      packetsFailedCount;
        public int      packetsReceivedCount;
        /// <summary>
        /// A ratio held as a double, so it can be fractional, for example 97.5.
        /// </summary>
        public double   packetsPercentSuccess;
    }
}
