using Avalonia.Controls;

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
