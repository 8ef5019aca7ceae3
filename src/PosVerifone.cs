/*
 * Drives a Verifone terminal through a COM control that reports results through events. Commands
 * call the control and block in WaitResponse until OnTrxComplete stores the authorization code and
 * signals ResponseEvent, or until a timeout expires; a code of 0 means success. OnMsgReceived
 * re-encodes each status text, maps it to a PosOperationStatus and raises PaymentStateChanged when
 * it changes. PurchasePending stays reset from a successful Purchase until Confirm, and Abort
 * checks it.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using AXECR98Lib;
using Interfaces.Device;
using Interfaces.PosTerminal;
using Interfaces.PosTerminal.Enums;
using Interfaces.PosTerminal.Events;
using Interfaces.PosTerminal.Models;
using Garvifen.BusinessObjects.DataKeys;

namespace PosTerminal
{
    public class PosVerifone : BasePos
    {
        private int _waitOperationTimeoutSeconds;

        private bool _isInitialized;

        /// <summary>
        /// Written on the library's callback thread and read by waiting callers, which is why
        /// AuthCode locks around it.
        /// </summary>
        private uint _authCode;

        /// <summary>
        /// The last status text after re-encoding. It is used to drop repeated messages and by
        /// CheckConnection.
        /// </summary>
        private string _statusMessage;
        private static readonly object StatusLocker = new object();
        private static readonly object ResponseLocker = new object();
        private AxECRClass98Class _lib;
        private volatile PosOperationStatus _currentState;

        /// <summary>
        /// Static, so all instances share one response signal. Every command resets it before
        /// sending.
        /// </summary>
        private static readonly ManualResetEvent ResponseEvent = new ManualResetEvent(false);
        /// <summary>
        /// Signaled means no purchase is waiting to be confirmed. It starts signaled.
        /// </summary>
        private static readonly ManualResetEvent PurchasePending = new ManualResetEvent(true);

        private const byte OkResult = 0;
        /// <summary>
        /// Passed out by WaitResponse on a timeout when the stored code is 0.
        /// </summary>
        private const uint CustomFailedAuthCode = 50020;

        public override bool IsInitialized => _isInitialized;

        public override DeviceType DeviceType => DeviceType.PosVerifone;

        public override bool LibCreated => _lib != null;

        public uint AuthCode
        {
            get
            {
                lock (ResponseLocker)
                    return _authCode;
            }
            set
            {
                lock (ResponseLocker)
                    _authCode = value;
            }
        }

        public override void TryCreateLib(bool enableLogs)
        {
            var mre = new ManualResetEvent(false);
            // The control is created on a thread-pool thread while the caller blocks. Both
            // handlers are attached before any command can be sent. A failure is only logged,
            // which leaves LibCreated false.
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    _lib = new AxECRClass98Class();
                    _lib.OnTrxComplete += LibOnTrxComplete;
                    _lib.OnMsgReceived += LibOnMsgReceived;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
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
            if (_isInitialized)
                return true;

            _waitOperationTimeoutSeconds = waitOperationTimeoutSeconds;
            try
            {
                // Success means only that PosOpen did not throw. The link itself is checked later
                // by OpenPing.
                _lib.PosOpen(comPortNumber);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return false;
            }
        }

        public override bool OpenPing()
        {
            _isInitialized = Ping();
            return IsInitialized;
        }

        public override bool Close()
        {
            _lib.PosClose();
            _isInitialized = false;
            return true;
        }

        public override bool Ping()
        {
            ResponseEvent.Reset();
            _lib.PosPing();
            uint auth;
            // Ping waits at most 10 seconds, whatever timeout was configured.
            if (!WaitResponse(out auth, 10))
                return false;
            return auth == OkResult;
        }

        public override string GetModel()
        {
            return "POS Verifone";
        }

        public override string GetSerial()
        {
            return _lib.PosGetInfo();
        }

        public override void Abort()
        {
            try
            {
                // Signaled means no purchase is running or waiting for confirmation, so nothing is
                // sent.
                if (PurchasePending.WaitOne(0))
                {
                    Logger.Info("Nothing to abort. No purchase performing");
                    return;
                }
                _lib.PosAbortTrx();
                PurchasePending.WaitOne(15);
            }
            catch (COMException ex)
            {
                Logger.Error(ex);
            }
        }

        public override bool Purchase(decimal sum, decimal commissionSum)
        {
            // Reset before sending, so Abort sees a purchase in progress.
            PurchasePending.Reset();
            ResponseEvent.Reset();

            var keepPurchasePending = false;
            try
            {
                _lib.PosPurchase((double)(sum + commissionSum), 0.0);
                uint authCode;
                if (!WaitResponse(out authCode))
                    return false;
                // Only an approved purchase leaves PurchasePending reset for Confirm. A timeout, a
                // nonzero code or an exception signals it again in finally.
                keepPurchasePending = authCode == OkResult;
                return keepPurchasePending;
            }
            finally
            {
                if (!keepPurchasePending)
                    PurchasePending.Set();
            }
        }

        public override bool Confirm()
        {
            // The purchase is finished either way, so finally signals PurchasePending even when
            // Confirm fails or throws.
            try
            {
                ResponseEvent.Reset();
                _lib.PosConfirm();
                uint authCode;
                if (!WaitResponse(out authCode))
                    return false;
                return authCode == OkResult;
            }
            finally
            {
                PurchasePending.Set();
            }
        }

        public override bool CheckConnection(int timeout)
        {
            ResponseEvent.Reset();
            _lib.PosEchoTest();
            uint authCode;
            // Success needs both a completion within the given seconds and a last status message
            // that contains the fixed text. The authorization code itself is not checked.
            return WaitResponse(out authCode, timeout) && _statusMessage != null && _statusMessage.Contains("СХВАЛЕНО");
        }

        public override bool Settlement()
        {
            ResponseEvent.Reset();
            _lib.PosSettleReported();
            uint authCode;
            // Any completion that arrives in time counts as success here, whatever its code.
            if (!WaitResponse(out authCode))
                return false;
            CollectTotals();
            return true;
        }

        public override PaymentInfo CollectPaymentInfo(PaymentInfo cardInfo)
        {
            var fromPos = new PaymentInfo()
            {
                CardHolderName = _lib.CardName,
                CardNumber = _lib.TrxPANp,
                TransactionRrn = _lib.TrxRRNp,
            };
            // Formatted with the invariant culture, so the text does not depend on the machine's
            // culture settings.
            fromPos.Amount = _lib.LastTrxAmount.ToString(CultureInfo.InvariantCulture);
            fromPos.AuthCode = _lib.ApprovalCode;
            fromPos.CurrencyCode = _lib.CurrencyCode.ToString();
            // The expiry is built as the month and year joined by a slash.
            fromPos.ExpDate = $"{_lib.CardExpireMonth}/{_lib.CardExpireYear}";
            fromPos.InvoiceNum = _lib.InvoceNumber.ToString();
            fromPos.IssuerName = _lib.IssuerName;
            fromPos.PosTerminalId = _lib.TerminalID;
            fromPos.PosMerchantId = _lib.MerchantId;
            fromPos.ResponseCode = AuthCode.ToString();

            if (cardInfo == null)
                return fromPos;

            // Only fields that are empty in cardInfo are filled. Nothing already present in
            // cardInfo is overwritten.
            foreach (var key in PosDataKeys.PaymentInfoKeys)
            {
                if (string.IsNullOrEmpty(cardInfo.Value(key)))
                {
                    var value = fromPos.Value(key);
                    if (!string.IsNullOrEmpty(value))
                        cardInfo.SetValue(key, value);
                }
            }
            return cardInfo;
        }

        public override SettlementInfo CollectTotals()
        {
            return new SettlementInfo()
            {
                TotalsDebitAmt = _lib.LastTrxAmount,
                TotalsDebitNum = (uint) _lib.SalesCount,
                TotalsCreditNum = (uint) _lib.TotalTrxCount,
                TotalsCreditAmt = _lib.LastTrxTotalAmount,
                TotalsCancelledAmt = _lib.LastTrxAddAmount,
                TotalsCancelledNum = (uint) _lib.RefundsCount
            };
        }

        private bool WaitResponse(out uint authCode, int? timeoutSec = null)
        {
            timeoutSec = timeoutSec ?? _waitOperationTimeoutSeconds;

            // When the completion arrives in time, the stored code is passed out.
            if (ResponseEvent.WaitOne(TimeSpan.FromSeconds(timeoutSec.Value)))
            {
                authCode = AuthCode;
                return true;
            }
            // On timeout the stored code is still passed out, or CustomFailedAuthCode when it is
            // 0. The event is left signaled until the next command resets it.
            authCode = AuthCode == 0 ? CustomFailedAuthCode : AuthCode;
            ResponseEvent.Set();
            Logger.Info($"Timeout {timeoutSec} occured");
            return false;
        }

        private void LibOnTrxComplete(uint authCode)
        {
            // The code is stored before signaling, so a woken WaitResponse reads this completion's
            // code.
            AuthCode = authCode;
            ResponseEvent.Set();
        }

        private void LibOnMsgReceived(string statusMessage)
        {
            // The text is turned back into bytes with the system default code page and then
            // decoded as windows-1251.
            var msg = ChangeEncoding(statusMessage, Encoding.Default, Encoding.GetEncoding("windows-1251"));
            // The unlocked check skips repeated messages cheaply. The locked check stops two
            // callbacks from raising the same change twice.
            if (_statusMessage == msg)
                return;

            lock (StatusLocker)
            {
                if (msg == _statusMessage)
                    return;

                _statusMessage = msg;
                _currentState = GetState(_statusMessage);
                OnPaymentStateChanged(new PaymentStateEventArgs(_currentState));
            }

            Logger.Info("statusMessage = " + msg);
        }

        private static PosOperationStatus GetState(string statusMessage)
        {
            return VerifoneTextStatusDictionary.GetState(statusMessage);
        }

        private static string ChangeEncoding(string text, Encoding sourceEncoding, Encoding targetEncoding)
        {
            return targetEncoding.GetString(sourceEncoding.GetBytes(text));
        }
    }
}
