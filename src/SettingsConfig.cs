/*
 * Loads the host program's settings file (Settings.xml beside the library) with XmlSerializer.
 * PosTerminal reads the terminal's settings from DeviceSettings.
 */
using System.IO;
using System.Xml.Serialization;

namespace SettingsConfig
{
    public class SettingsManager
    {
        public SettingsManager(string settingsFilePath)
        {
            using (var stream = File.OpenRead(settingsFilePath))
                Settings = (Settings) new XmlSerializer(typeof(Settings)).Deserialize(stream);
        }

        public Settings Settings { get; }
    }

    public class Settings
    {
        public DeviceSettings DeviceSettings { get; set; }
    }

    public class DeviceSettings
    {
        public bool UsePosTerminal { get; set; }

        public bool EnablePosLogs { get; set; }

        public int WaitOperationTimeoutSeconds { get; set; }

        public int PosCommandDelaySeconds { get; set; }
    }
}
