/*
 * Stand-in for the Ingenico vendor COM library (ECRCommXLib) and a terminal on a COM port, which
 * can't be had here. It has only the members that PosIngenico calls. Each command sets LastResult
 * to 0x02 and finishes a moment later on a background thread: 0 on success, a nonzero code
 * otherwise. A terminal answers on ports 1 to 255; port 0 has none. A purchase walks
 * LastStatMsgCode through the status codes 1 (card), 2 (PIN), 3 (authorization) and 4 (approved)
 * or 5 (declined, for an amount of 0), and waits about 3 seconds for the card, so that Cancel can
 * end it there.
 */
using System;
using System.IO;
using System.Threading;

namespace ECRCommXLib
{
    public class BPOS1LibClass
    {
        private const byte Pending = 0x02;
        private const byte Failed = 0x01;
        private const byte Cancelled = 0x0C;
        private const uint DeclinedResponseCode = 5;
        private const string SerialNumber = "IGN-25070913";

        private static int _lastInvoice;

        private readonly object _sync = new object();
        private readonly ManualResetEvent _cardWaitCancelled = new ManualResetEvent(false);
        private volatile bool _portOpen;
        private bool _waitingForCard;
        private bool _approvedUnconfirmed;
        private uint _batchDebitAmt, _batchDebitNum, _batchCancelledAmt, _batchCancelledNum;
        private string _logPath;

        public byte LastResult { get; private set; }
        public byte LastStatMsgCode { get; private set; }
        public string TerminalInfo { get; private set; }

        public uint Amount { get; private set; }
        public uint InvoiceNum { get; private set; }
        public uint ResponseCode { get; private set; }
        public string RRN { get; private set; }
        public string AuthCode { get; private set; }
        public string PAN { get; private set; }
        public string CardHolder { get; private set; }
        public string ExpDate { get; private set; }
        public string IssuerName { get; private set; }
        public string CurrencyCode { get; private set; }
        public string TerminalID { get; private set; }
        public string MerchantID { get; private set; }

        public uint TotalsDebitAmt { get; private set; }
        public uint TotalsDebitNum { get; private set; }
        public uint TotalsCreditAmt { get; private set; }
        public uint TotalsCreditNum { get; private set; }
        public uint TotalsCancelledAmt { get; private set; }
        public uint TotalsCancelledNum { get; private set; }

        public void useLogging(int level, string path)
        {
            _logPath = path;
        }

        public void CommOpen(byte port, int baudRate)
        {
            Run($"CommOpen {port} {baudRate}", () =>
            {
                _portOpen = port != 0;
                return _portOpen ? (byte) 0 : Failed;
            }, needsOpenPort: false);
        }

        public void CommClose()
        {
            Log("CommClose");
            _portOpen = false;
        }

        public void Ping()
        {
            Run("Ping", () => 0);
        }

        public void CheckConnection(byte merchantId)
        {
            Run($"CheckConnection {merchantId}", () => 0);
        }

        public void POSGetInfo()
        {
            Run("POSGetInfo", () =>
            {
                TerminalInfo = SerialNumber;
                return 0;
            });
        }

        public void Purchase(uint amount, uint additionalAmount, byte merchantId)
        {
            Run($"Purchase {amount} {additionalAmount} {merchantId}", () =>
            {
                lock (_sync)
                {
                    _cardWaitCancelled.Reset();
                    _waitingForCard = true;
                }
                LastStatMsgCode = 1;
                var cancelled = _cardWaitCancelled.WaitOne(TimeSpan.FromSeconds(3));
                lock (_sync)
                    _waitingForCard = false;
                if (cancelled)
                    return Cancelled;

                LastStatMsgCode = 2;
                Thread.Sleep(300);
                LastStatMsgCode = 3;
                Thread.Sleep(300);
                if (amount == 0)
                {
                    ResponseCode = DeclinedResponseCode;
                    LastStatMsgCode = 5;
                    return Failed;
                }

                var invoice = (uint) Interlocked.Increment(ref _lastInvoice);
                Amount = amount + additionalAmount;
                InvoiceNum = invoice;
                RRN = $"{DateTime.Now:yyMMdd}{invoice:D6}";
                AuthCode = $"{(invoice * 7919) % 1000000:D6}";
                PAN = "4111********1111";
                CardHolder = "TEST CARDHOLDER";
                ExpDate = "12/29";
                IssuerName = "VISA";
                CurrencyCode = "980";
                TerminalID = "T0000001";
                MerchantID = $"M00000000{merchantId}";
                ResponseCode = 0;
                lock (_sync)
                    _approvedUnconfirmed = true;
                LastStatMsgCode = 4;
                return 0;
            });
        }

        /// <summary>
        /// Acts at once and sets no result of its own: a purchase that waits for the card ends
        /// cancelled, and an approved one not yet confirmed is voided.
        /// </summary>
        public void Cancel()
        {
            Log("Cancel");
            lock (_sync)
            {
                if (_waitingForCard)
                {
                    _cardWaitCancelled.Set();
                }
                else if (_approvedUnconfirmed)
                {
                    _approvedUnconfirmed = false;
                    _batchCancelledAmt += Amount;
                    _batchCancelledNum++;
                }
            }
        }

        public void Confirm()
        {
            Run("Confirm", () =>
            {
                lock (_sync)
                {
                    if (!_approvedUnconfirmed)
                        return Failed;
                    _approvedUnconfirmed = false;
                    _batchDebitAmt += Amount;
                    _batchDebitNum++;
                    return 0;
                }
            });
        }

        public void Settlement(byte merchantId)
        {
            Run($"Settlement {merchantId}", () =>
            {
                lock (_sync)
                {
                    TotalsDebitAmt = _batchDebitAmt;
                    TotalsDebitNum = _batchDebitNum;
                    TotalsCancelledAmt = _batchCancelledAmt;
                    TotalsCancelledNum = _batchCancelledNum;
                    _batchDebitAmt = _batchDebitNum = _batchCancelledAmt = _batchCancelledNum = 0;
                    return 0;
                }
            });
        }

        private void Run(string command, Func<byte> work, bool needsOpenPort = true)
        {
            Log(command);
            LastResult = Pending;
            ThreadPool.QueueUserWorkItem(o =>
            {
                Thread.Sleep(20);
                LastResult = _portOpen || !needsOpenPort ? work() : Failed;
            });
        }

        private void Log(string command)
        {
            if (_logPath != null)
                File.AppendAllText(_logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {command}{Environment.NewLine}");
        }
    }
}
