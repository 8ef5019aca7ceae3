/*
 * Stand-in for the Verifone vendor ActiveX control (AXECR98Lib) and a terminal on a COM port, which
 * can't be had here. It has only the members that PosVerifone calls. Commands answer through the
 * events: OnMsgReceived with each text the terminal shows, then OnTrxComplete with 0 on success or
 * a nonzero code. Like the control, it hands each text over as its windows-1251 bytes read in the
 * system's default code page. A terminal answers on ports 1 to 255; port 0 throws COMException.
 * A purchase shows the card prompt for about 3 seconds, so that PosAbortTrx can end it there.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace AXECR98Lib
{
    public class AxECRClass98Class
    {
        private const uint Failed = 1;
        private const uint Cancelled = 12;
        private const uint Declined = 5;
        private const string SerialNumber = "VRF-31406227";

        private static int _lastInvoice;

        private readonly object _sync = new object();
        private readonly ManualResetEvent _cardWaitCancelled = new ManualResetEvent(false);
        private volatile bool _portOpen;
        private bool _waitingForCard;
        private bool _approvedUnconfirmed;
        private uint _salesAmount, _refundsAmount;
        private int _salesCount, _refundsCount;

        public event Action<uint> OnTrxComplete;
        public event Action<string> OnMsgReceived;

        public uint LastTrxAmount { get; private set; }
        public uint LastTrxAddAmount { get; private set; }
        public uint LastTrxTotalAmount { get; private set; }
        public int InvoceNumber { get; private set; }
        public string TrxRRNp { get; private set; }
        public string ApprovalCode { get; private set; }
        public string TrxPANp { get; private set; }
        public string CardName { get; private set; }
        public int CardExpireMonth { get; private set; }
        public int CardExpireYear { get; private set; }
        public string IssuerName { get; private set; }
        public int CurrencyCode { get; private set; }
        public string TerminalID { get; private set; }
        public string MerchantId { get; private set; }

        public int SalesCount { get; private set; }
        public int RefundsCount { get; private set; }
        public int TotalTrxCount { get; private set; }

        public void PosOpen(byte port)
        {
            if (port == 0)
                throw new COMException("No terminal answers on COM0");
            _portOpen = true;
        }

        public void PosClose()
        {
            _portOpen = false;
        }

        public string PosGetInfo()
        {
            return _portOpen ? SerialNumber : null;
        }

        public void PosPing()
        {
            Answer(() => 0);
        }

        public void PosEchoTest()
        {
            Answer(() =>
            {
                Show("СХВАЛЕНО");
                return 0;
            });
        }

        public void PosPurchase(double amount, double additionalAmount)
        {
            Answer(() =>
            {
                lock (_sync)
                {
                    _cardWaitCancelled.Reset();
                    _waitingForCard = true;
                }
                Show("ВСТАВТЕ КАРТКУ");
                var cancelled = _cardWaitCancelled.WaitOne(TimeSpan.FromSeconds(3));
                lock (_sync)
                    _waitingForCard = false;
                if (cancelled)
                    return Cancelled;

                Show("ВВЕДІТЬ ПІН");
                Thread.Sleep(300);
                Show("АВТОРИЗАЦІЯ");
                Thread.Sleep(300);
                var minorUnits = (uint) Math.Round(amount * 100);
                if (minorUnits == 0)
                {
                    Show("ВІДХИЛЕНО");
                    return Declined;
                }

                var invoice = Interlocked.Increment(ref _lastInvoice);
                LastTrxAmount = minorUnits;
                LastTrxAddAmount = (uint) Math.Round(additionalAmount * 100);
                LastTrxTotalAmount = LastTrxAmount + LastTrxAddAmount;
                InvoceNumber = invoice;
                TrxRRNp = $"{DateTime.Now:yyMMdd}{invoice:D6}";
                ApprovalCode = $"{(invoice * 7919) % 1000000:D6}";
                TrxPANp = "5168********4242";
                CardName = "TEST CARDHOLDER";
                CardExpireMonth = 12;
                CardExpireYear = 29;
                IssuerName = "MASTERCARD";
                CurrencyCode = 980;
                TerminalID = "V0000001";
                MerchantId = "M000000001";
                lock (_sync)
                    _approvedUnconfirmed = true;
                Show("СХВАЛЕНО");
                return 0;
            });
        }

        /// <summary>
        /// Acts at once and completes nothing of its own: a purchase that waits for the card then
        /// completes cancelled, and an approved one not yet confirmed is voided.
        /// </summary>
        public void PosAbortTrx()
        {
            lock (_sync)
            {
                if (_waitingForCard)
                {
                    _cardWaitCancelled.Set();
                }
                else if (_approvedUnconfirmed)
                {
                    _approvedUnconfirmed = false;
                    _refundsAmount += LastTrxTotalAmount;
                    _refundsCount++;
                }
            }
        }

        public void PosConfirm()
        {
            Answer(() =>
            {
                lock (_sync)
                {
                    if (!_approvedUnconfirmed)
                        return Failed;
                    _approvedUnconfirmed = false;
                    _salesAmount += LastTrxTotalAmount;
                    _salesCount++;
                    return 0;
                }
            });
        }

        /// <summary>
        /// Closes the batch: the totals fields hold its totals, and the next purchase starts a new one.
        /// </summary>
        public void PosSettleReported()
        {
            Answer(() =>
            {
                lock (_sync)
                {
                    LastTrxAmount = _salesAmount;
                    LastTrxAddAmount = _refundsAmount;
                    LastTrxTotalAmount = _salesAmount + _refundsAmount;
                    SalesCount = _salesCount;
                    RefundsCount = _refundsCount;
                    TotalTrxCount = _salesCount + _refundsCount;
                    _salesAmount = _refundsAmount = 0;
                    _salesCount = _refundsCount = 0;
                }
                return 0;
            });
        }

        private void Answer(Func<uint> work)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                Thread.Sleep(20);
                OnTrxComplete?.Invoke(_portOpen ? work() : Failed);
            });
        }

        private void Show(string text)
        {
            var bytes = Encoding.GetEncoding("windows-1251").GetBytes(text);
            OnMsgReceived?.Invoke(Encoding.Default.GetString(bytes));
        }
    }
}
