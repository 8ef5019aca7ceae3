/*
 * The contract that the host program uses to take card payments on a terminal. PosTerminal
 * implements it over one IPosDevice.
 */
using System;
using Interfaces.Device;
using Interfaces.PosTerminal.Events;
using Interfaces.PosTerminal.Models;

namespace Interfaces.PosTerminal
{
    public interface IPosTerminal : IDisposable
    {
        event EventHandler<PaymentStateEventArgs> PaymentStateChanged;

        bool IsInitialized { get; }

        DeviceType DeviceType { get; }

        bool IsBusy { get; }

        bool Open(byte comPortNumber);

        void Close();

        string GetModel();

        string GetSerial();

        void Abort();

        PaymentOperationResult Purchase(decimal sum, decimal commissionSum);

        PaymentOperationResult Confirm(PaymentInfo paymentInfo);

        bool Ping();

        bool CheckConnection(int timeout);

        bool Settlement();
    }
}
