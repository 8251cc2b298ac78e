using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TalsaNex
{
    /// <summary>
    /// Loads settings from a text file of "key = value" lines on construction, creating the file
    /// with defaults when it cannot be read.
    /// </summary>
    class AppSettings
    {
        private string settingFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Renterix Biometric Solutions\AppSettings.dat";
        private string defaultpath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Renterix Biometric Solutions\";

        public AppSettings()
        {
            List<string> AppSettings = ReadSettingFile ();
            // A null list means the file could not be opened or read, so defaults are written and
            // read back before loading.
            if (AppSettings == null) {
                List<string> defaults = CreateDefaultSettings();
                WriteSettingFile(defaults);
                // If the defaults could not be written, this read fails again and the defaults are
                // loaded as they are; if they could not be made either, nothing is loaded.
                AppSettings = ReadSettingFile() ?? defaults;
                if (AppSettings != null)
                    LoadProperties(AppSettings);
            } else {
                LoadProperties(AppSettings);
            }
        }
        
        internal string getDefaultPath()
        {
            return defaultpath;
        }

        private void LoadProperties(List<string> AppSettings)
        {
            for(int i = 0; i<AppSettings.Count; i++)
            {
                ReadValue(AppSettings[i]);
            }
        }

        /// <summary>
        /// Keys are matched without regard to case or surrounding spaces; unknown keys, lines
        /// without exactly one '=', and values that fail to convert are ignored and return false.
        /// </summary>
        private bool ReadValue(string p)
        {
            try
            {
                string [] entry = p.Split('=');
                if (entry != null) {
                    if (entry.Length == 2) {
                        if (entry [0].ToLower ().Trim ().Equals ("capturesavedirectory")) {
                            string value = entry [1].Trim ();
                            CaptureSaveDirectory = value;
                            return true;
                        } else if (entry [0].ToLower ().Trim ().Equals ("saveimages")) {
                            // Convert.ToBoolean accepts only "True" or "False" in any case, so "1"
                            // or "yes" throws and leaves SaveImages unchanged.
                            SaveImages = Convert.ToBoolean (entry [1].Trim ());
                            return true;
                        } else {
                            return false;
                        }
                    } else {
                        return false;
                    }
                } else {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        private List<string> CreateDefaultSettings()
        {
            try
            {
                List<string> settings = new List<string>();
                string capturePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) 
                    + @"\Renterix Biometric Solutions\" + @"CapturedFingerImages";
                // The capture folder is created before the setting points to it; CreateDirectory
                // does nothing if it already exists.
                Directory.CreateDirectory(capturePath);
                settings.Add("CaptureSaveDirectory = " + Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                    @"\Renterix Biometric Solutions\" + @"CapturedFingerImages");
                settings.Add("SaveImages = true");
                return settings;
            }
            catch (Exception ex)
            {
                // Returning null here makes WriteSettingFile skip writing.
                return null;
            }
        }

        public string CaptureSaveDirectory { get; set; }

        public bool SaveImages { get; set; }

        private void UpdateSettingData()
        {
            List<string> settings = new List<string> ();
            // Throws if CaptureSaveDirectory is null, which happens when the file held no usable
            // CaptureSaveDirectory line.
            settings.Add ("CaptureSaveDirectory = " + CaptureSaveDirectory.ToString ());
            settings.Add ("SaveImages = " + SaveImages.ToString ());

            WriteSettingFile (settings);
        }

        private List<string> ReadSettingFile()
        {
            StreamReader srStreamReader = null;
            string sLine;
            List<string> AppSettings = new List<string>();
            try
            {
                srStreamReader = new StreamReader(settingFilePath);
                sLine = srStreamReader.ReadLine();
                while (sLine != null) {
                    AppSettings.Add(sLine);
                    sLine = srStreamReader.ReadLine();
                }
            }
            catch (Exception ex)
            {
                return null;
            }
            finally
            {
                if (srStreamReader != null)
                    srStreamReader.Close();
            }
            return AppSettings;
        }

        private bool WriteSettingFile(List<string> settings)
        {
            if (settings == null)
                return false;
            StreamWriter swStreamWriter = null;
            try
            {
                // false overwrites the whole file rather than appending, so every save rewrites
                // both keys.
                swStreamWriter = new StreamWriter(settingFilePath, false);
                for (int i = 0; i < settings.Count; i++) {
                    swStreamWriter.WriteLine(settings[i]);
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            finally
            {
                if (swStreamWriter != null)
                    swStreamWriter.Close();
            }
            return true;
        }

        internal void Save()
        {
            UpdateSettingData();
        }
    }
}
