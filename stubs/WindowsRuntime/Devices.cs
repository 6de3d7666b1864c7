// Stands in for the Windows Runtime on machines without it: paired Bluetooth phones and their
// RFCOMM services, read from phones.json, each phone an app listening on a loopback TCP port.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Foundation;
using Windows.Networking;

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        public string Id { get; private set; }
        public string Name { get; private set; }
        /// <summary>Lists the phones of phones.json when the selector asks for paired devices, none otherwise.</summary>
        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter) => AsyncInfo.Run(() =>
            new DeviceInformationCollection(aqsFilter == Bluetooth.BluetoothDevice.GetDeviceSelectorFromPairingState(true)
                ? Bluetooth.PairedPhone.All().Select(p => new DeviceInformation { Id = p.Id, Name = p.Name }).ToList() : new List<DeviceInformation>()));
    }

    public sealed class DeviceInformationCollection : ReadOnlyCollection<DeviceInformation>
    {
        internal DeviceInformationCollection(IList<DeviceInformation> list) : base(list) { }
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode { Cached = 0, Uncached = 1 }

    /// <summary>One entry of phones.json: id, name, the loopback port it listens on, the service uuids it offers.</summary>
    internal sealed class PairedPhone
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Port { get; set; }
        public List<Guid> Services { get; set; } = new List<Guid>();
        public static List<PairedPhone> All() => new JavaScriptSerializer().Deserialize<List<PairedPhone>>(File.ReadAllText(Foundation.StubFiles.Path("phones.json")));
    }

    public sealed class BluetoothDevice : IDisposable
    {
        readonly PairedPhone phone;
        BluetoothDevice(PairedPhone phone) { this.phone = phone; }
        public static string GetDeviceSelectorFromPairingState(bool pairingState) => "System.Devices.Aep.IsPaired:=" + pairingState;
        /// <summary>Gives null for an id that no paired phone has.</summary>
        public static IAsyncOperation<BluetoothDevice> FromIdAsync(string deviceId) => AsyncInfo.Run(() =>
            PairedPhone.All().FirstOrDefault(p => p.Id == deviceId) is { } phone ? new BluetoothDevice(phone) : null);
        /// <summary>One service, at the phone's loopback port, when the phone offers the uuid; none otherwise.</summary>
        public IAsyncOperation<RfcommDeviceServicesResult> GetRfcommServicesForIdAsync(RfcommServiceId serviceId, BluetoothCacheMode cacheMode) => AsyncInfo.Run(() =>
            new RfcommDeviceServicesResult(phone.Services.Contains(serviceId.Uuid) ? new[] { new RfcommDeviceService(new HostName(IPAddress.Loopback.ToString()), phone.Port.ToString()) } : new RfcommDeviceService[0]));
        public void Dispose() { }
    }
}

namespace Windows.Devices.Bluetooth.Rfcomm
{
    public sealed class RfcommServiceId
    {
        public Guid Uuid { get; private set; }
        public static RfcommServiceId FromUuid(Guid uuid) => new RfcommServiceId { Uuid = uuid };
    }

    public sealed class RfcommDeviceServicesResult
    {
        internal RfcommDeviceServicesResult(IReadOnlyList<RfcommDeviceService> services) { Services = services; }
        public IReadOnlyList<RfcommDeviceService> Services { get; }
    }

    public sealed class RfcommDeviceService : IDisposable
    {
        internal RfcommDeviceService(HostName host, string service) { ConnectionHostName = host; ConnectionServiceName = service; }
        public HostName ConnectionHostName { get; }
        public string ConnectionServiceName { get; }
        public void Dispose() { }
    }
}
