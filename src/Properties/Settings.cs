/*
 * Keeps the serial link settings and the detector address, stored as JSON in Settings.json in the
 * working directory. Default loads the file on first use and returns that same object after that.
 * LoadSettings falls back to the property defaults when the file is missing or holds JSON null.
 * SaveSettings writes every public property back out, indented. Parity has no initializer, so it
 * starts as Parity.None.
 */
using Newtonsoft.Json;
using System.IO.Ports;
using System.IO;

namespace BrasaVia.Properties {
    public class Settings
    {
        private static Settings defaultInstance;
        public string lastCom { get; set; } = "COM1";
        public int baudRate { get; set; } = 9600;
        public int dataBits { get; set; } = 8;
        public Parity parity { get; set; }
        public StopBits stopBits { get; set; } = StopBits.One;
        public int readTimeOut { get; set; } = 4000;
        public int writeTimeOut { get; set; } = 4000;
        public int adress { get; set; } = 1;
        
        public static Settings Default
        {
            get
            {
                // Once loaded, the instance is never reloaded, so changes made to the file later
                // are not seen through Default.
                if (defaultInstance == null)
                {
                    defaultInstance = LoadSettings();
                }
                return defaultInstance;
            }
        }

        public static Settings LoadSettings(string filePath = "Settings.json")
        {
            Settings settings;
            if (File.Exists(filePath))
            {
                var json = File.ReadAllText(filePath);
                // A file holding the literal null deserializes to null, so defaults are used
                // instead.
                settings = JsonConvert.DeserializeObject<Settings>(json) ?? new Settings();
            }
            else
            {
                settings = new Settings();
            }

            // Only the eight rates in MainWindow.DeviceBaudRates pass; any other rate, such as
            // 14400 or 0 from a hand-edited file, becomes 9600. This check runs for defaults too,
            // so Default never carries an unlisted rate.
            if (settings.baudRate != 1200 && settings.baudRate != 2400 && settings.baudRate != 4800 && settings.baudRate != 9600 &&
                settings.baudRate != 19200 && settings.baudRate != 38400 && settings.baudRate != 57600 && settings.baudRate != 115200)
                settings.baudRate = 9600;

            return settings;
        }

        public void SaveSettings(string filePath = "Settings.json")
        {
            var json = JsonConvert.SerializeObject(this, Formatting.Indented);
            File.WriteAllText(filePath, json);
        }
    }
}
