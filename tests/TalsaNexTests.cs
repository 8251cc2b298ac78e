using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using TalsaNex;
using Xunit;

public class TalsaNexTests
{
    /// <summary>
    /// A new GUID per test instance keeps each test's settings apart from every other test's.
    /// </summary>
    private string _settingsFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public TalsaNexTests()
    {
        // ApplicationData follows XDG_CONFIG_HOME under Mono, so no test touches the user's own settings.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _settingsFolder);
    }

    [Fact]
    public void SettingsStartFromDefaultsAndSaveRoundTrips()
    {
        AppSettings settings = new AppSettings();
        Assert.True(settings.SaveImages);
        Assert.EndsWith(@"\Renterix Biometric Solutions\CapturedFingerImages", settings.CaptureSaveDirectory);
        Assert.True(Directory.Exists(Path.Combine(_settingsFolder, "Renterix Biometric Solutions", "CapturedFingerImages")));
        settings.SaveImages = false;
        settings.CaptureSaveDirectory = _settingsFolder;
        settings.Save();
        AppSettings readBack = new AppSettings();
        Assert.False(readBack.SaveImages);
        Assert.Equal(_settingsFolder, readBack.CaptureSaveDirectory);

        // A settings file that cannot be written leaves the defaults loaded.
        string unwritable = Path.Combine(_settingsFolder, "unwritable");
        // A directory with the settings file's own name makes that path unusable as a file, so the
        // new AppSettings keeps the default SaveImages.
        Directory.CreateDirectory(Path.Combine(unwritable, "Renterix Biometric Solutions", "AppSettings.dat"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", unwritable);
        Assert.True(new AppSettings().SaveImages);
    }

    /// <summary>
    /// Pumps the message loop every 20 ms, up to 500 times (about 10 seconds), so the form's
    /// updates can run; then it asserts the condition.
    /// </summary>
    private static void WaitFor(Func<bool> done)
    {
        for (int i = 0; i < 500 && !done(); i++)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Assert.True(done());
    }

    [Fact]
    public void WindowScansShowsAndSavesTheFingerOnlyWhenAsked()
    {
        string captureFolder = Path.Combine(_settingsFolder, "Renterix Biometric Solutions", "CapturedFingerImages");
        using (MainForm form = new MainForm())
        {
            form.Show();
            form.connect.PerformClick();
            form.scan.PerformClick();
            WaitFor(() => form.picture.Image != null);
            Assert.Equal(form.progress.Maximum, form.progress.Value);
            // The fresh settings folder means SaveImages starts true, so the first capture is
            // written.
            WaitFor(() => Directory.GetFiles(captureFolder).Length == 1);

            form.saveImages.Checked = false;
            Image first = form.picture.Image;
            form.scan.PerformClick();
            WaitFor(() => form.picture.Image != first);
            // Gives any late save 200 ms and one more pump before checking that no second file
            // appeared.
            Thread.Sleep(200);
            Application.DoEvents();
            Assert.Single(Directory.GetFiles(captureFolder));
            // Unchecking the box was saved to the settings file, not only shown on the form.
            Assert.False(new AppSettings().SaveImages);
            form.Close();
        }
    }
}
