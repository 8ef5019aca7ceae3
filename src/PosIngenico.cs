/*
 * Drives an Ingenico terminal through a COM library that leaves each command's outcome in
 * LastResult. Every command method issues the library call and then polls LastResult through
 * WaitResultEx until it moves off 0x02 or a timeout passes; 0 means success. After a successful
 * ping, a background thread polls the library's status code and raises PaymentStateChanged on each
 * change until Close clears the initialized flag. The collect methods read the transaction and
 * totals fields that the library holds after the last command.
 */
using System;
using System.Diagnostics;
using System.Threading;
using ECRCommXLib;
using Interfaces.Device;
using Interfaces.PosTerminal.Enums;
using Interfaces.PosTerminal.Events;
using Interfaces.PosTerminal.Models;
using Garvifen.BusinessObjects.DataKeys;

namespace PosTerminal
{
    public class PosIngenico : BasePos
    {
        private BPOS1LibClass _lib;

        private const byte MerchantId = 1;
        private const int BaudRate = 115200;
        private const byte OkResult = 0;
        private const int PollIntervalMilliseconds = 50;

        private static readonly object StatusLocker = new object();
        private Thread _stateThread;
        /// <summary>
        /// Starts at the enum's zero value. No event is raised until a status other than zero is
        /// seen.
        /// </summary>
        private volatile PosOperationStatus _currentState;

        private int _waitOperationTimeoutSeconds;

        private bool _isInitialized;

        public override bool IsInitialized => _isInitialized;

        public override DeviceType DeviceType => DeviceType.PosGenius;

        public override bool LibCreated => _lib != null;

        public override void TryCreateLib(bool enableLogs)
        {
            // The COM object is built on a thread-pool thread while the caller blocks on this
            // event. A failure is only logged and leaves _lib null, which LibCreated then reports.
            var mre = new ManualResetEvent(false);
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    _lib = new BPOS1LibClass();
                    if (enableLogs)
                    {
                        _lib.useLogging(1, GetLogFullFilePath(GetLogDirectoryPath()));
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                }
                finally
                {
                    mre.Set();
                }
            });
            mre.WaitOne();
        }

        public override bool Open(byte comPortNumber, int waitOperationTimeoutSeconds)
        {
            // Stored first, because every later WaitResultEx call without an explicit timeout uses
            // this value.
            _waitOperationTimeoutSeconds = waitOperationTimeoutSeconds;
            _lib.CommOpen(comPortNumber, BaudRate);
            return WaitResultEx() == OkResult;
        }

        public override bool OpenPing()
        {
            _isInitialized = Ping();
            if (!IsInitialized)
                return false;

            // The status thread starts only after a successful ping. It loops while _isInitialized
            // is true, so Close stops it after its current poll.
            _stateThread = new Thread(ReadState);
            _stateThread.Start();

            return true;
        }

        public override bool Close()
        {
            _lib.CommClose();
            _isInitialized = false;
            return true;
        }

        public override bool Ping()
        {
            _lib.Ping();
            return WaitResultEx() == OkResult;
        }

        public override string GetModel()
        {
            return "POS Ingenico";
        }

        public override string GetSerial()
        {
            _lib.POSGetInfo();
            // Returns null when the info command does not end with OkResult.
            return WaitResultEx() != OkResult ? null : _lib.TerminalInfo;
        }

        public override void Abort()
        {
            _lib.Cancel();
        }

        public override bool Purchase(decimal sum, decimal commissionSum)
        {
            // The amount goes to the library in minor units. For example, a sum of 12.34 plus a
            // commission of 0.50 gives 1284. The cast truncates any fraction of a minor unit, so
            // 10.005 becomes 1000.
            _lib.Purchase((uint) ((sum + commissionSum)*100m), 0, MerchantId);
            // A purchase waits twice the timeout given to Open, for example 60 seconds when Open
            // received 30.
            return WaitResultEx(_waitOperationTimeoutSeconds*2) == OkResult;
        }

        public override bool Confirm()
        {
            _lib.Confirm();
            return WaitResultEx() == OkResult;
        }

        public override bool CheckConnection(int timeout)
        {
            _lib.CheckConnection(MerchantId);
            return WaitResultEx(timeout) == OkResult;
        }

        public override bool Settlement()
        {
            _lib.Settlement(MerchantId);
            return WaitResultEx() == OkResult;
        }

        private byte WaitResultEx(int? timeout = null)
        {
            timeout = timeout ?? _waitOperationTimeoutSeconds;
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            // Sleeps 50 ms between checks while LastResult is still 0x02 and the timeout has not
            // passed. Whatever LastResult holds afterwards is returned. On timeout it is still
            // 0x02, which callers treat as failure because it is not OkResult.
            while (_lib.LastResult == 0x02 && stopwatch.Elapsed < TimeSpan.FromSeconds(timeout.Value))
                Thread.Sleep(TimeSpan.FromMilliseconds(PollIntervalMilliseconds));
            stopwatch.Stop();

            return _lib.LastResult;
        }

        private void ReadState()
        {
            while (IsInitialized)
            {
                var posStatus = _lib.LastStatMsgCode;
                PosOperationStatus status = 0;
                // A code that is not defined in PosOperationStatus falls back to the zero value
                // instead of being cast.
                if (Enum.IsDefined(typeof (PosOperationStatus), posStatus))
                    status = (PosOperationStatus) posStatus;
                CheckStateChanged(status);
                Thread.Sleep(TimeSpan.FromMilliseconds(PollIntervalMilliseconds));
            }
        }

        private void CheckStateChanged(PosOperationStatus state)
        {
            // The unlocked check avoids the lock when nothing changed. The second check inside the
            // lock stops two callers from raising the same change twice. Raising the event inside
            // the lock keeps notifications in order.
            if (state == _currentState)
                return;

            lock (StatusLocker)
            {
                if (state == _currentState)
                    return;

                _currentState = state;
                OnPaymentStateChanged(new PaymentStateEventArgs(_currentState));
            }
        }

        public override PaymentInfo CollectPaymentInfo(PaymentInfo cardInfo)
        {
            var fromPos = new PaymentInfo()
            {
                CardHolderName = _lib.CardHolder,
                CardNumber = _lib.PAN,
                TransactionRrn = _lib.RRN,
            };
            fromPos.Amount = _lib.Amount.ToString();
            fromPos.AuthCode = _lib.AuthCode;
            fromPos.CurrencyCode = _lib.CurrencyCode;
            fromPos.ExpDate = _lib.ExpDate;
            fromPos.InvoiceNum = _lib.InvoiceNum.ToString();
            fromPos.IssuerName = _lib.IssuerName;
            fromPos.PosTerminalId = _lib.TerminalID;
            fromPos.PosMerchantId = _lib.MerchantID;
            fromPos.ResponseCode = _lib.ResponseCode.ToString();
            fromPos.ResultCode = _lib.LastResult.ToString();

            // With no existing info, the terminal's values are returned as they are.
            if (cardInfo == null)
                return fromPos;

            // Only keys that are empty in cardInfo are filled, so values it already carries win.
            // For example, an existing AuthCode is kept while an empty RRN is taken from the
            // terminal.
            foreach (var key in PosDataKeys.PaymentInfoKeys)
            {
                if (string.IsNullOrEmpty(cardInfo.Value(key)))
                {
                    var value = fromPos.Value(key);
                    if (!string.IsNullOrEmpty(value))
                        cardInfo.SetValue(key, value);
                }
            }
            // The result codes are always overwritten with the terminal's latest values, whatever
            // cardInfo held before.
            cardInfo.ResponseCode = _lib.ResponseCode.ToString();
            cardInfo.ResultCode = _lib.LastResult.ToString();
            return cardInfo;
        }

        public override SettlementInfo CollectTotals()
        {
            return new SettlementInfo()
            {
                TotalsDebitAmt = _lib.TotalsDebitAmt,
                TotalsDebitNum = _lib.TotalsDebitNum,
                TotalsCreditNum = _lib.TotalsCreditNum,
                TotalsCancelledAmt = _lib.TotalsCancelledAmt,
                TotalsCancelledNum = _lib.TotalsCancelledNum,
                TotalsCreditAmt = _lib.TotalsCreditAmt,
            };
        }
    }
}
