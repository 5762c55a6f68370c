/*
 * Holds the serial-port and Modbus connection settings for data binding: fixed option lists for
 * baud rate, parity, stop bits and data bits, plus the currently selected values. Each setter
 * stores its value and then raises PropertyChanged with the property's name, so bound controls
 * refresh. The setters do not check values, so a value missing from its option list is still
 * accepted.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace BrasaVia;

public class ConnectCFGViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Selections start empty or at zero, so nothing from the lists is preselected until a setter
    /// runs.
    /// </summary>
    private string _selectedPort = string.Empty;
    private int _selectedBaudRate;
    private string _selectedParity = string.Empty;
    private string _selectedStopBits = string.Empty;
    private byte _selectedDataBits;
    private int _timeout;
    private int _modbusAddress = 1; // По умолчанию 1
    
    /// <summary>
    /// Starts empty and this class adds no ports. As an ObservableCollection, it notifies bound
    /// lists of any items added later.
    /// </summary>
    public ObservableCollection<string> PortList { get; set; } = new ObservableCollection<string>();

    public string SelectedPort
    {
        get => _selectedPort;
        // PropertyChanged is raised on every assignment, even when the new value equals the old
        // one.
        set { _selectedPort = value; OnPropertyChanged(nameof(SelectedPort)); }
    }

    public ObservableCollection<int> BaudRates { get; set; } = new ObservableCollection<int> { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };

    public int SelectedBaudRate
    {
        get => _selectedBaudRate;
        set { _selectedBaudRate = value; OnPropertyChanged(nameof(SelectedBaudRate)); }
    }

    public ObservableCollection<string> Parities { get; set; } = new ObservableCollection<string> { "None", "Even", "Odd" };

    public string SelectedParity
    {
        get => _selectedParity;
        set { _selectedParity = value; OnPropertyChanged(nameof(SelectedParity)); }
    }

    /// <summary>
    /// Stop bits are held as text, so "1.5" stays a string and any numeric conversion happens
    /// outside this class.
    /// </summary>
    public ObservableCollection<string> StopBits { get; set; } = new ObservableCollection<string> { "1", "1.5", "2" };

    public string SelectedStopBits
    {
        get => _selectedStopBits;
        set { _selectedStopBits = value; OnPropertyChanged(nameof(SelectedStopBits)); }
    }

    /// <summary>
    /// Only 8 is offered, yet SelectedDataBits starts at 0, which is not in this list.
    /// </summary>
    public ObservableCollection<byte> DataBits { get; set; } = new ObservableCollection<byte> { 8 };

    public byte SelectedDataBits
    {
        get => _selectedDataBits;
        set { _selectedDataBits = value; OnPropertyChanged(nameof(SelectedDataBits)); }
    }
    
    public int Timeout
    {
        get => _timeout;
        set { _timeout = value; OnPropertyChanged(nameof(Timeout)); }
    }
    
    public int ModbusAddress
    {
        get => _modbusAddress;
        set { _modbusAddress = value; OnPropertyChanged(nameof(ModbusAddress)); }
    }
    
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        // The null-conditional call skips raising the event when no handler is subscribed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
