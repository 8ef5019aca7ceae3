/*
 * The kinds of device the host program drives; PosTerminal reports which terminal it wraps.
 */
namespace Interfaces.Device
{
    public enum DeviceType
    {
        PosGenius,
        PosVerifone
    }
}
