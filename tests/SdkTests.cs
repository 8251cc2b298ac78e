using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Renterix_SDK;
using Xunit;
using Status = FingerImage.ImageCaptureStatus;
using LinkStatus = Renterix_SDK.RenterixDevice.DEVICE_CONNECTION_STATUS;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SdkTests : IDisposable
{
    /// <summary>
    /// Scanners[0] is RENTERIX-0001, the paired scanner that Connect names.
    /// </summary>
    private ScannerStandIn _scanner = ScannerStandIn.Scanners[0];
    private BlockingCollection<LinkStatus> _linkStatus = new BlockingCollection<LinkStatus>();
    private RenterixDevice _device;

    /// <summary>
    /// Keeps the device so Dispose can release it, and sends every link-status change into the
    /// queue.
    /// </summary>
    private RenterixDevice Connect(string password = "")
    {
        _device = RenterixDevice.initialize("RENTERIX-0001", password, status => _linkStatus.Add(status));
        return _device;
    }

    /// <summary>
    /// xUnit makes a new instance per test and calls this after each one, so the next test finds
    /// the shared scanner back at finger on, firmware 2.1 and in range.
    /// </summary>
    public void Dispose()
    {
        _scanner.FingerOnSensor = true;
        _scanner.SetFirmware(2, 1);
        _scanner.SetInRange(true);
        if (_device != null)
            _device.Dispose();
    }

    /// <summary>
    /// Each found device is added under a lock, since the callback can run on another thread. The
    /// callback returns true so enumeration goes on, then the method polls every 50 ms until
    /// discovery ends.
    /// </summary>
    private static List<string> Found(Func<RenterixDeviceFound, bool> start, BluetoothAdapter adapter)
    {
        List<string> found = new List<string>();
        Assert.True(start(device => { lock (found) found.Add(device.ToString()); return true; }));
        while (adapter.Discovering())
            Thread.Sleep(50);
        return found;
    }

    [Fact]
    public void DiscoveryFindsEveryScannerInRangeOnce()
    {
        using (BluetoothAdapter adapter = new BluetoothAdapter())
        {
            LocalRadio radio = Assert.Single(adapter.GetLocalRadios());
            Assert.Equal("00:19:0E:00:00:01", radio.MACAddress);
            List<string> found = Found(callBack => adapter.StartEnumeration(radio, callBack, 1), adapter);
            // Each entry is name, tab, MAC, two tabs, then the pairing state; both in-range
            // scanners appear, each once.
            Assert.Equal(new[] { "RENTERIX-0001\t00:19:0E:10:00:01\t\tis Paired", "RENTERIX-0002\t00:19:0E:10:00:02\t\tNot Paired" }, found);
            // A callback that returns false should end discovery early: the loop below allows
            // about 5 seconds (100 × 50 ms) although 30 is passed.
            Assert.True(adapter.StartEnumeration(radio, device => false, 30));
            for (int i = 0; i < 100 && adapter.Discovering(); i++)
                Thread.Sleep(50);
            Assert.False(adapter.Discovering());
        }
    }

    [Fact]
    public void SavedDevicesAreTheRememberedOnes()
    {
        using (BluetoothAdapter adapter = new BluetoothAdapter())
        {
            LocalRadio radio = adapter.GetLocalRadios()[0];
            // Only RENTERIX-0001 is Remembered, so it is the only saved device.
            Assert.Equal(new[] { "RENTERIX-0001\t00:19:0E:10:00:01\t\tis Paired" }, Found(callBack => adapter.GetSavedDevices(radio, callBack), adapter));
        }
    }

    [Fact]
    public void ConnectReadsPropertiesAndDisconnects()
    {
        Assert.NotNull(Connect());
        Assert.Equal(RenterixDevice.Connection_Errors.CONNECTION_SUCCESSFULL, RenterixDevice.GetConnectionError());
        Assert.True(_device.isConnected());
        DeviceProperties properties = _device.getProperties();
        // DeviceVersion0 is the firmware major set by SetFirmware(2, 1); the MAC is formatted from
        // the block's MAC bytes.
        Assert.Equal(2, properties.DeviceVersion0);
        Assert.Equal(10, properties.BatteryCutOff_Percentage);
        Assert.Equal("00:19:0E:10:00:01", properties.MAC_Address);
        Assert.Equal("Renterix Biometric Solutions", properties.manufacturerString);
        _device.disconnect(false);
        Assert.False(_device.isConnected());
        // After a disconnect, initialize with the same name gives back the same instance.
        Assert.Same(_device, Connect());
    }

    [Fact]
    public void SettersSaveTheirValueAndRefuseOutOfRange()
    {
        Connect();
        Assert.True(_device.setDeviceAutoShutdown(20));
        Assert.True(_device.setDeviceIdleTimeOut(120));
        DeviceProperties properties = _device.getProperties();
        // setDeviceAutoShutdown writes BatteryCutOff_Percentage.
        Assert.Equal(20, properties.BatteryCutOff_Percentage);
        Assert.Equal(120, properties.DeviceIdleTimeOutSec);
        // The accepted ends of each range: auto shutdown 5 and 20, connect count 1 and 50,
        // frequency 1 and 5.
        Assert.True(_device.setDeviceAutoShutdown(5) && _device.setDeviceAutoConnectCount(1) && _device.setDeviceAutoConnectCount(50)
            && _device.setDeviceAutoConnectFrequency(1) && _device.setDeviceAutoConnectFrequency(5));
        // Assert.False on the || chain proves each call returned false, because all of them had to
        // run: one past each end of those ranges, plus idle timeout 0 and connected timeout 65536.
        Assert.False(_device.setDeviceAutoShutdown(4) || _device.setDeviceAutoShutdown(21) || _device.setDeviceAutoConnectCount(0)
            || _device.setDeviceAutoConnectCount(51) || _device.setDeviceAutoConnectFrequency(0) || _device.setDeviceAutoConnectFrequency(6)
            || _device.setDeviceIdleTimeOut(0) || _device.setDeviceConnectedTimeOut(65536));
        // The refused frequencies 0 and 6 left the last accepted value, 5, in place.
        Assert.Equal(5, _device.getProperties().AutoConnectBackFrequency);
    }

    [Fact]
    public void PasswordGuardsTheNextConnection()
    {
        Connect();
        Assert.False(_device.setDevicePassword("abc"));
        Assert.True(_device.setDevicePassword("secret"));
        Assert.True(_device.getProperties().ConnectionPasswordEnabled);
        _device.disconnect(false);
        // A wrong password makes initialize return null and records INVALID_PADSSWORD.
        Assert.Null(Connect("wrong"));
        Assert.Equal(RenterixDevice.Connection_Errors.INVALID_PADSSWORD, RenterixDevice.GetConnectionError());
        Assert.NotNull(Connect("secret"));
        Assert.False(_device.disableDevicePassword("wrong"));
        // Clearing the password returns the shared scanner to no password, which the other tests'
        // Connect() with "" relies on.
        Assert.True(_device.disableDevicePassword("secret"));
        Assert.False(_device.getProperties().ConnectionPasswordEnabled);
    }

    [Fact]
    public void InitializeFailsForUnknownNameAndOldFirmware()
    {
        // RENTERIX-0002 is in range but not paired, so initialize fails with DEVICE_NOT_CONNECTED.
        Assert.Null(RenterixDevice.initialize("RENTERIX-0002", "", null));
        Assert.Equal(RenterixDevice.Connection_Errors.DEVICE_NOT_CONNECTED, RenterixDevice.GetConnectionError());
        // Firmware 1.9 is refused while the default 2.1 is accepted.
        _scanner.SetFirmware(1, 9);
        Assert.Null(Connect());
        Assert.Equal(RenterixDevice.Connection_Errors.INVALID_FIRMWARE_VERSION, RenterixDevice.GetConnectionError());
    }

    [Fact]
    public void SensorPowerGatesTheScan()
    {
        Connect();
        Assert.Equal(Status.SENSOR_NO_POWER, _device.getFingerScan(false, 1000, null).capture_Status);
        Assert.True(_device.StartSensorPower());
        Assert.True(_device.getProperties().isSensorPowered);
        Assert.True(_device.CloseSensorPower());
        Assert.False(_device.getProperties().isSensorPowered);
    }

    [Fact]
    public void SyncScanReturnsTheFinger()
    {
        Connect().StartSensorPower();
        FingerImage image = _device.getFingerScan(false, 3000, null);
        Assert.Equal(Status.IMAGE_CAPTURED, image.capture_Status);
        Assert.Equal(image.totalBytes, image.capturedBytes);
        Assert.Equal(256 * 360, image.getGrayScaleImageData().Length);
        Assert.Equal(image.getGrayScaleImageData(), WsqCodec.Decode(image.getWSQImageData()));
        Assert.Equal(360, image.getBitmapImage().Height);
    }

    [Fact]
    public void AsyncScanReportsProgressThenTheImage()
    {
        Connect().StartSensorPower();
        BlockingCollection<int> progress = new BlockingCollection<int>();
        FingerImage captured = null;
        // The async call returns CAPTURING_ASYNC at once, and each progress report then arrives
        // through the callback.
        Assert.Equal(Status.CAPTURING_ASYNC, _device.getFingerScan(true, 3000, image =>
        {
            progress.Add(image.capturedBytes);
            if (image.capture_Status == Status.IMAGE_CAPTURED)
                captured = image;
        }).capture_Status);
        int bytes;
        // Waits until the captured image arrives, or until 3 seconds pass with no report.
        while (progress.TryTake(out bytes, 3000) && captured == null)
        {
        }
        Assert.True(captured.isValidImage());
        Assert.Equal(captured.totalBytes, captured.capturedBytes);
    }

    [Fact]
    public void ScanErrorStatuses()
    {
        Connect().StartSensorPower();
        // Asking for an async scan with a null callback gives INVALID_CALLBACK.
        Assert.Equal(Status.INVALID_CALLBACK, _device.getFingerScan(true, 1000, null).capture_Status);
        _scanner.FingerOnSensor = false;
        Assert.Equal(Status.FINGERIMAGE_TIMEDOUT, _device.getFingerScan(false, 300, null).capture_Status);
        BlockingCollection<Status> statuses = new BlockingCollection<Status>();
        _device.getFingerScan(true, 10000, image => statuses.Add(image.capture_Status));
        _device.cancelAsyncScan();
        Status status;
        // Drains reports until USER_CANCELED_CAPTURE arrives, or until 2 seconds pass with
        // nothing.
        while (statuses.TryTake(out status, 2000) && status != Status.USER_CANCELED_CAPTURE)
        {
        }
        Assert.Equal(Status.USER_CANCELED_CAPTURE, status);
    }

    [Fact]
    public void DroppedLinkWithConnectBackOff()
    {
        Connect().setAutoConnectFeature(false);
        _scanner.SetInRange(false);
        Assert.True(_linkStatus.TryTake(out LinkStatus status, 3000));
        Assert.Equal(LinkStatus.DEVICE_CONNECTION_DROPPED, status);
        Assert.True(_linkStatus.TryTake(out status, 3000));
        Assert.Equal(LinkStatus.CAN_NOT_RECONNECT_AS_CONNECTBACK_DISABLED, status);
        Assert.False(_device.isConnected());
    }

    [Fact]
    public void DroppedLinkConnectsBack()
    {
        Connect();
        // Frequency 1 and count 2 keep the retries few and close together, so the scanner is back
        // in range before they run out.
        Assert.True(_device.setAutoConnectFeature(true) && _device.setDeviceAutoConnectFrequency(1) && _device.setDeviceAutoConnectCount(2));
        _scanner.SetInRange(false);
        Assert.True(_linkStatus.TryTake(out LinkStatus status, 3000));
        Assert.Equal(LinkStatus.DEVICE_CONNECTION_DROPPED, status);
        _scanner.SetInRange(true);
        Assert.True(_linkStatus.TryTake(out status, 3000));
        Assert.Equal(LinkStatus.DEVICE_CONNECTEDBACK, status);
        Assert.True(_device.isConnected());
        Assert.True(_device.setAutoConnectFeature(false));
    }
}
