/*
 * Lists serial port names, returning an empty array when not on Windows. Creates IScalePort
 * wrappers around SerialPort with the given line settings.
 */
using System.IO.Ports;
using System.Text;

namespace BlazorApp1.Services;

internal sealed class WindowsScalePortFactory : IScalePortFactory
{
    public string[] Names()
        => OperatingSystem.IsWindows() ? SerialPort.GetPortNames() : Array.Empty<string>();
    public IScalePort Create(string name, int baud, int bits, Parity parity, StopBits stop)
        => new WindowsScalePort(name, baud, bits, parity, stop);

    private sealed class WindowsScalePort : IScalePort
    {
        private readonly SerialPort serial;
        public WindowsScalePort(string name, int baud, int bits, Parity parity, StopBits stop)
        {
            // The constructor does not open the port, so callers must call Open before
            // ReadExisting. DTR and RTS are raised with no handshake, timeouts are 300 ms, and
            // bytes are read as ASCII.
            serial = new SerialPort(name, baud, parity, bits, stop)
            {
                Handshake = Handshake.None, DtrEnable = true, RtsEnable = true,
                ReadTimeout=300, WriteTimeout=300, Encoding=Encoding.ASCII
            };
        }
        public bool IsOpen => serial.IsOpen;
        public void Open() => serial.Open();
        public string ReadExisting() => serial.ReadExisting();
        public void Dispose() => serial.Dispose();
    }
}
