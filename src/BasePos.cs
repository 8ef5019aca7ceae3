/*
 * Common base for the terminal drivers: subclasses implement the device commands, and the base
 * raises PaymentStateChanged and builds the per-device log file path that a driver hands to its
 * library.
 */
using System;
using System.IO;
using Interfaces.Device;
using Interfaces.PosTerminal;
using Interfaces.PosTerminal.Events;
using Interfaces.PosTerminal.Models;
using log4net;

namespace PosTerminal
{
    public abstract class BasePos : IPosDevice
    {
        protected static readonly ILog Logger = LogManager.GetLogger("BasePos");

        public abstract bool LibCreated { get; }
        public abstract DeviceType DeviceType { get; }

        public abstract void TryCreateLib(bool enableLogs);

        public abstract bool Open(byte comPortNumber, int waitOperationTimeoutSeconds);
        public abstract bool OpenPing();
        public abstract bool Close();

        public abstract bool Ping();
        public abstract string GetModel();
        public abstract string GetSerial();
        public abstract void Abort();

        public abstract bool Purchase(decimal sum, decimal commissionSum);
        public abstract bool Confirm();
        public abstract bool CheckConnection(int timeout);
        public abstract bool Settlement();

        public abstract bool IsInitialized { get; }

        public abstract SettlementInfo CollectTotals();
        public abstract PaymentInfo CollectPaymentInfo(PaymentInfo cardInfo);

        public event EventHandler<PaymentStateEventArgs> PaymentStateChanged;

        /// <summary>
        /// Raises the event on the calling thread, so handlers run on whatever thread noticed the
        /// change, such as a driver's polling thread or library callback.
        /// </summary>
        protected virtual void OnPaymentStateChanged(PaymentStateEventArgs e)
        {
            PaymentStateChanged?.Invoke(this, e);
        }

        protected string GetLogDirectoryPath()
        {
            // Root of the system drive plus Dispatcher\Pos\, for example C:\Dispatcher\Pos\ when
            // the system directory is on C:. The folder is created if it is missing.
            var pathRoot = Path.GetPathRoot(Environment.SystemDirectory) + @"Dispatcher\Pos\";
            if (!Directory.Exists(pathRoot))
                Directory.CreateDirectory(pathRoot);
            return pathRoot;
        }

        protected string GetLogFullFilePath(string directoryPath)
        {
            // The name follows the pattern DeviceType.yyyyMMdd.log using the local date, so each
            // device gets one file per day. An empty file is created and closed at once so that it
            // exists before it is returned.
            var posLogFilePath = directoryPath + $"{DeviceType}.{DateTime.Now:yyyyMMdd}.log";
            if (!File.Exists(posLogFilePath))
                File.Create(posLogFilePath).Dispose();
            return posLogFilePath;
        }
    }
}
