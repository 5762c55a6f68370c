using Avalonia.Controls;
using System.IO.Ports;
using Avalonia.Threading;
using System.Net.Sockets;
using System.Xml.Serialization;
using System.Text.Json;
using Avalonia.Interactivity;
using Avalonia.Input;
using XmlSerializer = System.Xml.Serialization.XmlSerializer;
using Avalonia.Media;
using Avalonia.LogicalTree;
using Avalonia.Media.Immutable;
using System.Text.Json.Serialization;
using Avalonia.Platform;

namespace BrasaVia
{
    public partial class MainWindow : Window
    {
        // ===== Device baud rates =====
        // index:  0      1     2     3     4      5      6      7
        // baud:  1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200
        private static readonly int[] DeviceBaudRates = new int[]
        { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };
    }
}
