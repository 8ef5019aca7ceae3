/*
 * The stages of a payment on the terminal. The numbers are the Ingenico library's status codes, and
 * the type is byte because PosIngenico checks that byte code with Enum.IsDefined.
 */
namespace Interfaces.PosTerminal.Enums
{
    public enum PosOperationStatus : byte
    {
        None = 0,
        WaitingForCard = 1,
        WaitingForPin = 2,
        Authorization = 3,
        Approved = 4,
        Declined = 5
    }
}
