// Stand-in for Plugin.BLE (not served by NuGet): only the members CommManager calls, with the
// library's names and shapes. Its radio finds the simulated panels of SimulatedPanel.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EzConnectMobile.Stubs;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        public static IBluetoothLE Current { get; } = new Radio();
    }

    /// <summary>
    /// The phone's radio: a scan finds the panels of the panel list; a link carries each written
    /// frame to the panel and its answer back as a notification.
    /// </summary>
    class Radio : IBluetoothLE, IAdapter
    {
        CancellationTokenSource _scan;

        public IAdapter Adapter => this;
        public int ScanTimeout { get; set; } = 10000;
        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler ScanTimeoutElapsed;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;

        /// <summary>
        /// The service UUIDs, device filter and duplicates flag are ignored in this stub, so every
        /// simulated panel is reported. Plugin.BLE passes on only the devices that match them.
        /// </summary>
        public async Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null,
            bool allowDuplicatesKey = false, CancellationToken cancellationToken = default)
        {
            _scan?.Cancel();
            var scan = _scan = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var found = SimulatedPanel.All.Select(p => p.Device).ToList();
            try
            {
                foreach (var device in found)
                {
                    await Task.Delay(100, scan.Token);
                    DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = device });
                }
                await Task.Delay(ScanTimeout, scan.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            ScanTimeoutElapsed?.Invoke(this, System.EventArgs.Empty);
        }

        public Task StopScanningForDevicesAsync()
        {
            _scan?.Cancel();
            return Task.CompletedTask;
        }

        public async Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
        {
            await Task.Delay(100, cancellationToken);
            ((PanelDevice)device).Panel.Connect(() => DeviceConnectionLost?.Invoke(this, new DeviceErrorEventArgs { Device = device, ErrorMessage = "Link lost" }));
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            ((PanelDevice)device).Panel.Disconnect();
            return Task.CompletedTask;
        }
    }

    /// <summary>A panel as the radio sees it: one UART-like service with an Rx and a Tx characteristic.</summary>
    class PanelDevice : IDevice, IService
    {
        public static readonly Guid ServiceId = new Guid("6e400001-b5a3-f393-e0a9-e50e24dcca9e");
        public static readonly Guid RxId = new Guid("6e400003-b5a3-f393-e0a9-e50e24dcca9e");
        public static readonly Guid TxId = new Guid("6e400002-b5a3-f393-e0a9-e50e24dcca9e");
        readonly Characteristic _rx, _tx;

        public PanelDevice(SimulatedPanel panel)
        {
            Panel = panel;
            _rx = new Characteristic(RxId, null);
            _tx = new Characteristic(TxId, frame => _rx.Notify(panel.Answer(frame)));
        }

        public SimulatedPanel Panel { get; }
        public Guid Id => Panel.Id;
        public string Name => Panel.Name;

        public Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default)
            => Task.FromResult<IService>(Panel.IsConnected && id == ServiceId ? this : null);

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id)
            => Task.FromResult<ICharacteristic>(id == RxId ? _rx : id == TxId ? _tx : null);
    }

    class Characteristic : ICharacteristic
    {
        readonly Action<byte[]> _written;

        public Characteristic(Guid id, Action<byte[]> written)
        {
            Id = id;
            _written = written;
        }

        public Guid Id { get; }
        public byte[] Value { get; private set; }
        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        /// <summary>
        /// In this stub this returns at once and turns nothing on, and ValueUpdated fires after
        /// each written frame whether or not it was called. Plugin.BLE delivers notifications only
        /// after StartUpdatesAsync has enabled them on the device.
        /// </summary>
        public Task StartUpdatesAsync() => Task.CompletedTask;

        public Task<bool> WriteAsync(byte[] data)
        {
            _written(data);
            return Task.FromResult(true);
        }

        public void Notify(byte[] value)
        {
            if (value == null)
            {
                return;
            }
            Value = value;
            // The answer arrives later, as a notification does.
            Task.Run(() => ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs { Characteristic = this }));
        }
    }
}

namespace Plugin.BLE.Abstractions
{
    public struct ConnectParameters
    {
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IBluetoothLE
    {
        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        int ScanTimeout { get; set; }
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler ScanTimeoutElapsed;
        event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null,
            bool allowDuplicatesKey = false, CancellationToken cancellationToken = default);
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default);
    }

    public interface IService
    {
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        byte[] Value { get; }
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        Task StartUpdatesAsync();
        Task<bool> WriteAsync(byte[] data);
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    public class DeviceErrorEventArgs : DeviceEventArgs
    {
        public string ErrorMessage { get; set; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public ICharacteristic Characteristic { get; set; }
    }
}
