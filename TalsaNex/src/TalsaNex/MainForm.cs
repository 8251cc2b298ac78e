/*
 * Connects to one Renterix scanner from a window, runs an asynchronous scan, and shows its
 * progress, the captured image and the connection status. The controls are built in code, and the
 * two settings controls write AppSettings back on every change. SDK callbacks come from other
 * threads, so ShowStatus and Scan_Progress hand their work to the window's thread with
 * BeginInvoke. ShowProgress then shows and saves each captured image once.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using Renterix_SDK;

namespace TalsaNex
{
    /// <summary>
    /// Connects to a scanner, captures a finger with progress, shows it and saves it as the
    /// settings say.
    /// </summary>
    class MainForm : Form
    {
        /// <summary>
        /// The checkbox and the folder box start from these settings.
        /// </summary>
        private AppSettings settings = new AppSettings();
        private RenterixDevice device;
        /// <summary>
        /// The image last shown, compared by reference to skip repeat reports of the same capture.
        /// </summary>
        private FingerImage shownImage;
        internal TextBox deviceName;
        internal TextBox password;
        internal CheckBox saveImages;
        internal TextBox captureDirectory;
        internal Button connect;
        internal Button disconnect;
        internal Button scan;
        internal Label status;
        internal VerticalProgressBar.VerticalProgressBar progress;
        internal PictureBox picture;

        public MainForm()
        {
            Text = "TalsaNex";
            ClientSize = new Size(600, 400);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            AddLabel("Scanner", 12);
            // Add takes x, y and width and keeps each control's default height; taller controls
            // set Height afterwards.
            deviceName = Add(new TextBox(), 100, 12, 180);
            deviceName.Text = "RENTERIX-0001";
            AddLabel("Password", 42);
            password = Add(new TextBox(), 100, 42, 180);
            password.PasswordChar = '*';
            connect = Add(new Button(), 100, 72, 85);
            connect.Text = "Connect";
            connect.Click += Connect_Click;
            disconnect = Add(new Button(), 195, 72, 85);
            disconnect.Text = "Disconnect";
            disconnect.Click += Disconnect_Click;
            saveImages = Add(new CheckBox(), 12, 122, 268);
            saveImages.Text = "Save images";
            saveImages.Checked = settings.SaveImages;
            saveImages.CheckedChanged += Settings_Changed;
            AddLabel("Capture folder", 152);
            captureDirectory = Add(new TextBox(), 12, 172, 268);
            captureDirectory.Text = settings.CaptureSaveDirectory;
            captureDirectory.TextChanged += Settings_Changed;
            scan = Add(new Button(), 12, 212, 85);
            scan.Text = "Scan";
            scan.Click += Scan_Click;
            status = Add(new Label(), 12, 252, 268);
            status.Height = 60;
            picture = Add(new PictureBox(), 300, 20, 256);
            picture.Height = 360;
            picture.BorderStyle = BorderStyle.FixedSingle;
            progress = Add(new VerticalProgressBar.VerticalProgressBar(), 566, 20, 22);
            progress.Height = 360;
            FormClosing += MainForm_FormClosing;
        }

        /// <summary>
        /// Returns the control as its own type, so the caller can set its properties straight away.
        /// </summary>
        private T Add<T>(T control, int x, int y, int width) where T : Control
        {
            control.SetBounds(x, y, width, control.Height);
            Controls.Add(control);
            return control;
        }

        private void AddLabel(string text, int y)
        {
            // Labels sit 3 pixels lower than the field they name, so the label for y = 42 is
            // placed at 45.
            Add(new Label(), 12, y + 3, 88).Text = text;
        }

        /// <summary>
        /// Both settings are saved together on each change, so typing a folder name saves once per
        /// keystroke.
        /// </summary>
        private void Settings_Changed(object sender, EventArgs e)
        {
            settings.SaveImages = saveImages.Checked;
            settings.CaptureSaveDirectory = captureDirectory.Text;
            settings.Save();
        }

        /// <summary>
        /// Callbacks come on the SDK's threads, so the window is updated on its own thread.
        /// </summary>
        private void ShowStatus(string text)
        {
            // BeginInvoke returns at once, so the calling thread is not held while the window
            // updates.
            BeginInvoke(new Action(() => status.Text = text));
        }

        private void Connect_Click(object sender, EventArgs e)
        {
            // initialize returns null when the connection fails, and the reason is then read from
            // GetConnectionError. Status changes arrive later through the callback.
            device = RenterixDevice.initialize(deviceName.Text, password.Text,
                connectionStatus => ShowStatus(connectionStatus.ToString()));
            if (device == null)
            {
                ShowStatus("Connection failed: " + RenterixDevice.GetConnectionError());
                return;
            }
            // Scan_Click does not power the sensor, so it is powered once here, after connecting.
            ShowStatus(device.StartSensorPower() ? "Connected" : "Connected, sensor power failed");
        }

        private void Disconnect_Click(object sender, EventArgs e)
        {
            if (device != null)
            {
                // false keeps the scanner on and closes only the session.
                device.disconnect(false);
                ShowStatus("Disconnected");
            }
        }

        private void Scan_Click(object sender, EventArgs e)
        {
            if (device == null)
            {
                ShowStatus("Not connected");
                return;
            }
            // The call returns at once with the start status, such as ALREADY_CAPTURING while a
            // scan runs. The capture, with its 10000 ms timeout, is then reported to
            // Scan_Progress.
            ShowStatus(device.getFingerScan(true, 10000, Scan_Progress).capture_Status.ToString());
        }

        private void Scan_Progress(FingerImage image)
        {
            // Progress arrives on the scan thread and is shown on the window's thread.
            BeginInvoke(new Action(() => ShowProgress(image)));
        }

        /// <summary>
        /// The same image is reported captured more than once; it is shown and saved once.
        /// </summary>
        private void ShowProgress(FingerImage image)
        {
            // Maximum is set before Value, so each report's captured bytes are measured against
            // its own total.
            progress.Maximum = image.totalBytes;
            progress.Value = image.capturedBytes;
            status.Text = image.capture_Status.ToString();
            if (image.capture_Status != FingerImage.ImageCaptureStatus.IMAGE_CAPTURED || image == shownImage)
                return;
            shownImage = image;
            Bitmap bitmap = image.getBitmapImage();
            picture.Image = bitmap;
            if (settings.SaveImages)
            {
                // The file is named by the time down to milliseconds, so captures in the same
                // second get different names. The folder must already exist for File.Create to
                // succeed.
                string path = Path.Combine(settings.CaptureSaveDirectory, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + ".png");
                using (FileStream file = File.Create(path))
                {
                    bitmap.Save(file, ImageFormat.Png);
                }
            }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (device != null)
            {
                // Any running scan is canceled before the session closes as the window shuts.
                device.cancelAsyncScan();
                device.disconnect(false);
            }
        }
    }
}
