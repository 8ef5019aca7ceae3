/*
 * Carries the payment's new status to PaymentStateChanged handlers.
 */
using System;
using Interfaces.PosTerminal.Enums;

namespace Interfaces.PosTerminal.Events
{
    public class PaymentStateEventArgs : EventArgs
    {
        public PaymentStateEventArgs(PosOperationStatus status)
        {
            Status = status;
        }

        public PosOperationStatus Status { get; }
    }
}
