/*
 * Drives the Renterix SDK from a console. Each line of standard input is split on spaces into a
 * command and its arguments, sent through one if-else chain, and the SDK's result is printed. The
 * BluetoothAdapter serves the radio, discovery and saved-device commands. A successful connect
 * creates the RenterixDevice that every later device command uses; until then those commands only
 * print the usage text. Reading stops at end of input or at quit, and then the device and the
 * adapter are disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using Renterix_SDK;

namespace RenterixExample
{
    /// <summary>
    /// Reads one command a line from standard input and prints what each SDK call returns.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Usage text printed for an unknown command, a missing argument, or a device command given
        /// before a connection. Square brackets mark optional arguments.
        /// </summary>
        const string Commands = "commands: radios | discover SECONDS | stop | saved | connect NAME [PASSWORD] | alive | properties\n"
            + "  idletimeout SECONDS | connectedtimeout SECONDS | autoconnectcount N | autoconnectfrequency SECONDS\n"
            + "  autoshutdown PERCENT | autoconnect on|off | setpassword PASSWORD | clearpassword PASSWORD | sensor on|off\n"
            + "  scan TIMEOUTMS GRAYFILE WSQFILE BMPFILE | asyncscan TIMEOUTMS | cancel | disconnect [shutdown] | quit";

        static void Main(string[] args)
        {
            // One adapter serves all radio, discovery and saved-device commands for the whole
            // session.
            BluetoothAdapter adapter = new BluetoothAdapter();
            // Stays null until a connect succeeds, and a failed connect sets it back to null;
            // every device command is behind the null test below.
            RenterixDevice device = null;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // RemoveEmptyEntries makes repeated spaces harmless, so "scan  500" still splits
                // into the words scan and 500.
                string[] word = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                string command = (word.Length > 0) ? word[0] : "";
                // The numeric argument defaults to 0 when it is missing or not an integer, so
                // "idletimeout abc" passes 0.
                int number = 0;
                if (word.Length > 1)
                    int.TryParse(word[1], out number);
                // Shared callback for discover and saved: it prints each device and returns true
                // so the search goes on.
                RenterixDeviceFound printDevice = found => { Console.WriteLine("found: " + found); return true; };
                // Commands that need no device come before the null test on device, so radios,
                // discover, stop, saved and connect work before a connection. Discover and saved
                // always use the first local radio, and discover reads its seconds from number.
                if (command == "quit")
                    break;
                else if (command == "radios")
                    foreach (LocalRadio radio in adapter.GetLocalRadios())
                        Console.WriteLine("radio: {0} {1} manufacturer {2} class {3:X}", radio.RadioName, radio.MACAddress, radio.Manufacturer, radio.ClassofDevice);
                else if (command == "discover")
                    Console.WriteLine("StartEnumeration: " + adapter.StartEnumeration(adapter.GetLocalRadios()[0], printDevice, number));
                else if (command == "stop")
                    adapter.StopDiscovery();
                else if (command == "saved")
                    Console.WriteLine("GetSavedDevices: " + adapter.GetSavedDevices(adapter.GetLocalRadios()[0], printDevice));
                else if (command == "connect" && word.Length > 1)
                {
                    // The password is optional and defaults to an empty string. Later connection
                    // status changes arrive through the callback and are printed as they come.
                    device = RenterixDevice.initialize(word[1], (word.Length > 2) ? word[2] : "",
                        status => Console.WriteLine("connection: " + status));
                    // GetConnectionError explains a null device, and it is printed either way.
                    Console.WriteLine("initialize: " + RenterixDevice.GetConnectionError());
                    if (device != null)
                        Console.WriteLine("SDK version: " + device.getSDKVersion());
                }
                else if (device == null)
                    Console.WriteLine("not connected; " + Commands);
                else if (command == "alive")
                    Console.WriteLine("isConnected: " + device.isConnected());
                else if (command == "properties")
                    PrintProperties(device.getProperties());
                else if (command == "idletimeout")
                    Console.WriteLine("setDeviceIdleTimeOut: " + device.setDeviceIdleTimeOut(number));
                else if (command == "connectedtimeout")
                    Console.WriteLine("setDeviceConnectedTimeOut: " + device.setDeviceConnectedTimeOut(number));
                else if (command == "autoconnectcount")
                    Console.WriteLine("setDeviceAutoConnectCount: " + device.setDeviceAutoConnectCount(number));
                else if (command == "autoconnectfrequency")
                    Console.WriteLine("setDeviceAutoConnectFrequency: " + device.setDeviceAutoConnectFrequency(number));
                else if (command == "autoshutdown")
                    Console.WriteLine("setDeviceAutoShutdown: " + device.setDeviceAutoShutdown(number));
                else if (command == "autoconnect" && word.Length > 1)
                    Console.WriteLine("setAutoConnectFeature: " + device.setAutoConnectFeature(word[1] == "on"));
                else if (command == "setpassword" && word.Length > 1)
                    Console.WriteLine("setDevicePassword: " + device.setDevicePassword(word[1]));
                else if (command == "clearpassword" && word.Length > 1)
                    Console.WriteLine("disableDevicePassword: " + device.disableDevicePassword(word[1]));
                else if (command == "sensor" && word.Length > 1)
                    Console.WriteLine((word[1] == "on") ? "StartSensorPower: " + device.StartSensorPower() : "CloseSensorPower: " + device.CloseSensorPower());
                else if (command == "scan" && word.Length > 4)
                {
                    // number is the timeout in milliseconds. With false and no progress callback,
                    // the call blocks until the capture ends.
                    FingerImage image = device.getFingerScan(false, number, null);
                    Console.WriteLine("getFingerScan: {0}, {1} of {2} bytes", image.capture_Status, image.capturedBytes, image.totalBytes);
                    // Files are written only for a valid image; the status line above still shows
                    // why a capture failed.
                    if (image.isValidImage())
                    {
                        // word[2], word[3] and word[4] name the raw grayscale, WSQ and bitmap
                        // files, and existing files are overwritten.
                        File.WriteAllBytes(word[2], image.getGrayScaleImageData());
                        File.WriteAllBytes(word[3], image.getWSQImageData());
                        image.getBitmapImage().Save(word[4], ImageFormat.Bmp);
                        Console.WriteLine("wrote {0}x{1} image to {2}, {3}, {4}", image.getImageWidth(), image.getImageHeight(), word[2], word[3], word[4]);
                    }
                }
                else if (command == "asyncscan")
                    Console.WriteLine("getFingerScan: " + device.getFingerScan(true, number, image =>
                        Console.WriteLine("progress: {0}, {1} of {2} bytes", image.capture_Status, image.capturedBytes, image.totalBytes)).capture_Status);
                else if (command == "cancel")
                {
                    device.cancelAsyncScan();
                    Console.WriteLine("cancelAsyncScan: done");
                }
                else if (command == "disconnect")
                {
                    // Only the word shutdown as the second argument turns the scanner off;
                    // anything else just closes the session. The device object stays set, so later
                    // commands still reach it.
                    device.disconnect(word.Length > 1 && word[1] == "shutdown");
                    Console.WriteLine("disconnect: done");
                }
                else
                    Console.WriteLine(Commands);
            }
            // device is null when no connect succeeded, so only a created device is disposed.
            if (device != null)
                device.Dispose();
            adapter.Dispose();
        }

        /// <summary>
        /// Prints every public field of DeviceProperties by reflection, so fields added to that
        /// class appear without changes here. It then prints one line for each entry of
        /// FrequentBTList.
        /// </summary>
        static void PrintProperties(DeviceProperties properties)
        {
            // A null result prints a single line instead of the fields.
            if (properties == null)
            {
                Console.WriteLine("getProperties: null");
                return;
            }
            // GetFields with no flags returns only public fields, so private fields of the class
            // are not printed.
            foreach (FieldInfo field in typeof(DeviceProperties).GetFields())
                Console.WriteLine("{0} = {1}", field.Name, field.GetValue(properties));
            foreach (FrequentBTList_Item item in properties.FrequentBTList)
                Console.WriteLine("  {0} {1} enabled {2}", item.MAC_Address, item.devType, item.enabled);
        }
    }
}
