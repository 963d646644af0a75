using Plugin.BLE.Abstractions.Contracts;

namespace EzConnectMobileForms
{
    public class ConnectionInfo
    {
        // StoredConnectionState:
        //   0 = nothing is found - start from scratch
        //   1 = Device is connected, but password hasn't been entered
        //   2 = Device is connected, password is entered, and is verified to be correct
        public int                    StoredConnectionState { get; set; }

        public string                 EnteredDeviceName     { get; set; }
        public string                 Password              { get; set; }
        public bool                   PasswordVerified      { get; set; }

        /// <summary>
        /// Device, Service and characteristics are live BLE handles and are not written to the
        /// database.
        /// </summary>
        public IDevice                Device                { get; set; }
        public IService               Service               { get; set; }
        public ICharacteristic        CharacteristicRx      { get; set; }
        public ICharacteristic        CharacteristicTx      { get; set; }
    }
}
