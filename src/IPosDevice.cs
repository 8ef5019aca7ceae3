/*
 * The contract that PosTerminal drives for each terminal model. The library is created first, then
 * Open and OpenPing connect, commands return true on success, the collect methods read what the
 * last command left, and PaymentStateChanged reports status changes.
 */
using System;
using Interfaces.Device;
using Interfaces.PosTerminal;
using Interfaces.PosTerminal.Events;
using Interfaces.PosTerminal.Models;

namespace PosTerminal
{
    public interface IPosDevice
    {
        bool LibCreated { get; }

        bool IsInitialized { get; }

        DeviceType DeviceType { get; }

        void TryCreateLib(bool enableLogs);


        bool Open(byte comPortNumber, int waitOperationTimeoutSeconds);

        bool OpenPing();

        bool Close();

        bool Ping();

        string GetModel();

        string GetSerial();

        void Abort();

        bool Purchase(decimal sum, decimal commissionSum);

        bool Confirm();

        bool CheckConnection(int timeout);

        bool Settlement();

        SettlementInfo CollectTotals();

        PaymentInfo CollectPaymentInfo(PaymentInfo cardInfo);

        event EventHandler<PaymentStateEventArgs> PaymentStateChanged;
    }
}
