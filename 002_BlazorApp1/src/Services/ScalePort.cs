/*
 * The serial port seen by ScaleService: a factory lists the port names and creates a port with
 * the given line settings, and a port is opened, read as text and disposed. WindowsScalePortFactory
 * wraps SerialPort; tests and the stand-in scale supply their own.
 */
using System.IO.Ports;

namespace BlazorApp1.Services;

public interface IScalePortFactory
{
    string[] Names();
    IScalePort Create(string name, int baud, int bits, Parity parity, StopBits stop);
}

public interface IScalePort : IDisposable
{
    bool IsOpen { get; }
    void Open();
    string ReadExisting();
}
