namespace EzConnectMobileForms
{
    /// <summary>
    /// The values of ConnectionInfo.StoredConnectionState that IconColorConverter colours.
    /// </summary>
    public static class StoredConnectionState
    {
        public const int Favorite = 1;
        public const int Authorized = 2;
    }
}
