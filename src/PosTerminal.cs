/*
 * Wraps one terminal driver with cross-thread sequencing and command pacing. A static
 * AutoResetEvent acts as a single operation gate. Most commands take it and release it in finally,
 * but a successful Purchase keeps it held so that only Confirm can follow and release it. Device
 * commands go through SendCommandThrottle, which enforces a minimum gap since the previous command
 * across all instances and logs, then rethrows, any exception. Driver status events are re-raised
 * with this object as sender.
 */
using System;
using System.Threading;
using Interfaces.Device;
using Interfaces.PosTerminal;
using Interfaces.PosTerminal.Events;
using Interfaces.PosTerminal.Models;
using log4net;
using SettingsConfig;

namespace PosTerminal
{
    public class PosTerminal : IPosTerminal
    {
        private readonly SettingsManager _settingsManager;
        private readonly IPosDevice _basePos;
        private static readonly ILog Logger = LogManager.GetLogger("PosTerminal");

        private const int NotConnectedErrorCode = 999;

        private static readonly object Locker = new object();
        /// <summary>
        /// Starts signaled, so the first caller passes. Because it is static, it is one gate for
        /// every PosTerminal instance.
        /// </summary>
        private static readonly AutoResetEvent OperationResetEvent = new AutoResetEvent(true);

        /// <summary>
        /// Static like the lock and the gate, so command spacing is shared by all instances. It
        /// starts at DateTime.MinValue, so the very first command never waits.
        /// </summary>
        private static DateTime LastCommandTime;
        public event EventHandler<PaymentStateEventArgs> PaymentStateChanged;

        public bool IsInitialized => _basePos.IsInitialized;

        public PosTerminal(SettingsManager settingsManager, IPosDevice basePos)
        {
            _settingsManager = settingsManager;
            _basePos = basePos;
            _basePos.PaymentStateChanged += BasePosOnPaymentStateChanged;
        }

        private void BasePosOnPaymentStateChanged(object sender, PaymentStateEventArgs e)
        {
            PaymentStateChanged?.Invoke(this, e);
        }

        private void TryCreateLib()
        {
            // The library is created only when the settings enable the terminal. Any exception is
            // logged, and callers then find LibCreated still false.
            if (_settingsManager.Settings.DeviceSettings.UsePosTerminal)
            {
                try
                {
                    _basePos.TryCreateLib(_settingsManager.Settings.DeviceSettings.EnablePosLogs);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                }
            }
            else
            {
                Logger.Info("POS disabled");
            }
        }

        public bool Open(byte comPortNumber)
        {
            try
            {
                // Waits with no timeout, so Open blocks while a purchase is waiting for Confirm.
                OperationResetEvent.WaitOne();
                if (IsInitialized)
                    return true;

                if (!_basePos.LibCreated)
                {
                    TryCreateLib();
                    if (!_basePos.LibCreated)
                        return false;
                }
                // OpenPing runs only if Open succeeded. The result comes from IsInitialized, which
                // only OpenPing sets, so a port that opens but fails the ping is closed again and
                // returns false.
                var opened = SendCommandThrottle(() => _basePos.Open(comPortNumber, _settingsManager.Settings.DeviceSettings.WaitOperationTimeoutSeconds));
                if (opened)
                    SendCommandThrottle(() => _basePos.OpenPing());
                if (opened && !IsInitialized)
                    _basePos.Close();
                return IsInitialized;
            }
            finally
            {
                OperationResetEvent.Set();
            }
        }

        public void Close()
        {
            try
            {
                OperationResetEvent.WaitOne();
                if (!IsInitialized)
                    return;
                try
                {
                    // Driver errors on close are logged and not rethrown.
                    _basePos.Close();
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
            }
            finally
            {
                OperationResetEvent.Set();
            }
        }

        public string GetModel()
        {
            return _basePos.GetModel();
        }

        public string GetSerial()
        {
            // Checked before taking the gate, so an uninitialized terminal returns null without
            // waiting.
            if (!IsInitialized)
                return null;
            try
            {
                OperationResetEvent.WaitOne();
                return SendCommandThrottle(() => _basePos.GetSerial());
            }
            finally
            {
                OperationResetEvent.Set();
            }
        }

        public void Abort()
        {
            if (!IsInitialized)
                return;

            // Abort never takes the gate. It acts only while another operation holds it, which
            // lets it interrupt a running or unconfirmed purchase. It uses a fixed 2-second
            // spacing instead of the configured one.
            if (!IsBusy)
                return;

            SendCommandThrottle(() => _basePos.Abort(), TimeSpan.FromSeconds(2));
            Logger.Info("Abort called");
        }

        public PaymentOperationResult Purchase(decimal sum, decimal commissionSum)
        {
            if (!IsInitialized)
                return new PaymentOperationResult(false, NotConnectedErrorCode);

            var resultPurchase = false;
            try
            {
                OperationResetEvent.WaitOne();

                resultPurchase = SendCommandThrottle(() => _basePos.Purchase(sum, commissionSum));

                // Payment info is collected whatever the outcome, so a declined purchase still
                // returns the terminal's codes.
                var cardInfo = _basePos.CollectPaymentInfo(null);

                PrintDebugInfo(cardInfo);

                if (!resultPurchase)
                {
                    Logger.Error("POS Purchase ERROR");
                    
                    return new PaymentOperationResult(false, cardInfo);
                }
                Logger.Info("POS Purchase OK");
                return new PaymentOperationResult(true, cardInfo);
            }
            finally
            {
                // On success the gate stays held, so other gated commands block until Confirm
                // releases it. On failure or an exception it is released here.
                if (!resultPurchase)
                    OperationResetEvent.Set();
            }
        }

        public PaymentOperationResult Confirm(PaymentInfo paymentInfo)
        {
            if (!IsInitialized)
                return new PaymentOperationResult(false, NotConnectedErrorCode);
            try
            {
                // Succeeding here means the gate was free, meaning no purchase is waiting to be
                // confirmed, so Confirm fails at once. The finally block hands the gate back.
                if (OperationResetEvent.WaitOne(0))
                    return new PaymentOperationResult(false, paymentInfo);
                var result = false;
                try
                {
                    // Called without SendCommandThrottle, so no spacing is applied. An exception
                    // is logged and counts as failure.
                    result = _basePos.Confirm();
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }

                paymentInfo = _basePos.CollectPaymentInfo(paymentInfo);

                PrintDebugInfo(paymentInfo);

                if (result)
                {
                    Logger.Info("POS Confirm OK");
                    return new PaymentOperationResult(true, paymentInfo);
                }
                Logger.Error("POS Confirm ERROR");

                return new PaymentOperationResult(false, paymentInfo);
            }
            finally
            {
                // Releases the gate kept by a successful Purchase, whether or not Confirm
                // succeeded.
                OperationResetEvent.Set();
            }
        }

        public bool Ping()
        {
            if (!IsInitialized)
                return false;
            // While another operation holds the gate, the terminal is taken as alive and no ping
            // is sent. Otherwise the ping holds the gate, so no other command runs beside it.
            if (!OperationResetEvent.WaitOne(0))
                return true;
            try
            {
                return SendCommandThrottle(() => _basePos.Ping());
            }
            finally
            {
                OperationResetEvent.Set();
            }
        }

        public DeviceType DeviceType => _basePos.DeviceType;

        public bool IsBusy
        {
            get
            {
                // Probes the gate with a zero timeout and hands it straight back if it was
                // acquired, so the check never keeps it. True means another caller holds the gate.
                var release = OperationResetEvent.WaitOne(0);
                if (release)
                    OperationResetEvent.Set();
                return !release;
            }
        }

        public bool CheckConnection(int timeout)
        {
            if (!IsInitialized)
                return false;
            try
            {
                OperationResetEvent.WaitOne();
                return SendCommandThrottle(() => _basePos.CheckConnection(timeout));
            }
            finally
            {
                OperationResetEvent.Set();
            }
        }

        public bool Settlement()
        {
            if (!IsInitialized)
                return false;
            try
            {
                OperationResetEvent.WaitOne();
                return SendCommandThrottle(() => _basePos.Settlement());
            }
            finally
            {
                OperationResetEvent.Set();
            }
        }

        public void Dispose()
        {
            // Unsubscribes before Close, so driver events raised afterwards are no longer relayed.
            _basePos.PaymentStateChanged -= BasePosOnPaymentStateChanged;
            Close();
        }

        private T SendCommandThrottle<T>(Func<T> func,TimeSpan? delay = null)
        {
            try
            {
                WaitInterval(delay);
                return func.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
                throw;
            }
        }
        private void SendCommandThrottle(Action func, TimeSpan? delay = null)
        {
            try
            {
                WaitInterval(delay);
                func.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
                throw;
            }
        }

        private void WaitInterval(TimeSpan? delay)
        {
            delay = delay ?? TimeSpan.FromSeconds(_settingsManager.Settings.DeviceSettings.PosCommandDelaySeconds);
            lock (Locker)
            {
                // Sleeping while holding the lock queues concurrent commands. For example, with a
                // 2-second delay and the last command 0.5 s ago, the caller sleeps 1.5 s. The
                // timestamp is taken after the sleep, just before the command runs.
                var offset = DateTime.Now - LastCommandTime;
                if (offset < delay)
                    Thread.Sleep(delay.Value - offset);
                LastCommandTime = DateTime.Now;
            }
        }

        private static void PrintDebugInfo(PaymentInfo cardInfo)
        {
            Logger.Info("POS InvoiceNumber = " + cardInfo.InvoiceNum + "; RRN = " + cardInfo.TransactionRrn + ", AuthCode = " + cardInfo.AuthCode);
            Logger.Info("POS LastErrorCode: " + cardInfo.LastErrorCode +  ", LastResult: " + cardInfo.ResultCode + ", ResponseCode: " + cardInfo.ResponseCode);
        }
    }
}
