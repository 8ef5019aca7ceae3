/*
 * One test for each thing a host does with PosTerminal, then the rules and error paths they rest
 * on. Each builds PosTerminal as a host does, over PosIngenico or PosVerifone and the stand-ins in
 * stubs/, with the shipped settings. The operation gate and PosVerifone's events are static, so the
 * tests run one at a time, and every purchase is confirmed or aborted before anything is asserted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Interfaces.PosTerminal.Enums;
using Interfaces.PosTerminal.Models;
using SettingsConfig;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PosTerminal.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test. All state lives in the static helpers, the
    /// settings file and the terminal that each test opens and disposes.
    /// </summary>
    public class PosTerminalTests
    {
        private const byte Port = 3;
        /// <summary>
        /// The settings file is read from the test output directory, so Settings.xml must be copied
        /// there.
        /// </summary>
        private static readonly string SettingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.xml");

        private static SettingsManager LoadSettings()
        {
            var settingsManager = new SettingsManager(SettingsFile);
            // A zero command delay keeps the tests from waiting between commands; only
            // CommandsAreSpacedAcrossInstances uses the file's one-second value.
            settingsManager.Settings.DeviceSettings.PosCommandDelaySeconds = 0;
            return settingsManager;
        }

        private static IPosDevice CreateDevice(string driver)
        {
            // Any text other than "ingenico" gives the Verifone driver.
            return driver == "ingenico" ? (IPosDevice) new PosIngenico() : new PosVerifone();
        }

        private static PosTerminal OpenTerminal(string driver, IPosDevice device = null)
        {
            // Tests pass their own device when they must call it directly later, for example
            // CollectTotals or Open after Dispose.
            var pos = new PosTerminal(LoadSettings(), device ?? CreateDevice(driver));
            Assert.True(pos.Open(Port));
            return pos;
        }

        [Fact]
        public void SettingsManagerLoadsTheShippedFile()
        {
            // These values pin the shipped file: the one-second delay here is what
            // CommandsAreSpacedAcrossInstances measures against.
            var deviceSettings = new SettingsManager(SettingsFile).Settings.DeviceSettings;

            Assert.True(deviceSettings.UsePosTerminal);
            Assert.False(deviceSettings.EnablePosLogs);
            Assert.Equal(30, deviceSettings.WaitOperationTimeoutSeconds);
            Assert.Equal(1, deviceSettings.PosCommandDelaySeconds);
        }

        [Theory]
        [InlineData("ingenico")]
        [InlineData("verifone")]
        public void OpenConnectsToTheTerminal(string driver)
        {
            using (var pos = OpenTerminal(driver))
                Assert.True(pos.IsInitialized);
        }

        [Theory]
        [InlineData("ingenico")]
        [InlineData("verifone")]
        public void Open_FailsOnAPortWithoutTerminalAndWhenThePosIsDisabled(string driver)
        {
            using (var pos = new PosTerminal(LoadSettings(), CreateDevice(driver)))
            {
                Assert.False(pos.Open(0));
                Assert.False(pos.IsInitialized);
            }

            var disabled = LoadSettings();
            // With UsePosTerminal false, Open must give false before the vendor library is even
            // created, which LibCreated checks below.
            disabled.Settings.DeviceSettings.UsePosTerminal = false;
            var device = CreateDevice(driver);
            using (var pos = new PosTerminal(disabled, device))
                Assert.False(pos.Open(Port));
            Assert.False(device.LibCreated);
        }

        [Theory]
        [InlineData("ingenico", "POS Ingenico")]
        [InlineData("verifone", "POS Verifone")]
        public void GetModelAndGetSerial(string driver, string model)
        {
            using (var pos = new PosTerminal(LoadSettings(), CreateDevice(driver)))
            {
                // Before Open there is no serial to report, so null is expected.
                Assert.Null(pos.GetSerial());
                Assert.True(pos.Open(Port));
                Assert.Equal(model, pos.GetModel());
                Assert.False(string.IsNullOrEmpty(pos.GetSerial()));
            }
        }

        [Theory]
        [InlineData("ingenico")]
        [InlineData("verifone")]
        public void PingAsksTheTerminalAndIsTrueWithoutSendingWhileBusy(string driver)
        {
            var settingsManager = LoadSettings();
            using (var pos = new PosTerminal(settingsManager, CreateDevice(driver)))
            {
                Assert.True(pos.Open(Port));
                // Values are captured first and asserted only at the end, so Confirm always runs
                // before an assert can throw and leave the purchase open.
                var idle = pos.IsBusy;
                var ping = pos.Ping();

                // Purchase returns once the payment is approved but still unconfirmed; the
                // terminal stays busy until Confirm.
                var purchase = pos.Purchase(1m, 0m);
                var busy = pos.IsBusy;
                // Sending a command now would wait for the long command delay first.
                settingsManager.Settings.DeviceSettings.PosCommandDelaySeconds = 30;
                var stopwatch = Stopwatch.StartNew();
                // While busy, Ping must answer true without sending; a sent command would first
                // wait out the 30-second delay, which the one-second bound below rules out.
                var busyPing = pos.Ping();
                var busyPingTime = stopwatch.Elapsed;
                pos.Confirm(purchase.PaymentInfo);

                Assert.False(idle);
                Assert.True(ping);
                Assert.True(purchase.Success);
                Assert.True(busy);
                Assert.True(busyPing);
                Assert.True(busyPingTime < TimeSpan.FromSeconds(1));
                Assert.False(pos.IsBusy);
            }
        }

        [Theory]
        [InlineData("ingenico")]
        [InlineData("verifone")]
        public void CheckConnection(string driver)
        {
            using (var pos = OpenTerminal(driver))
                Assert.True(pos.CheckConnection(5));
        }

        [Theory]
        [InlineData("ingenico")]
        [InlineData("verifone")]
        public void PurchaseChargesSumPlusCommissionInMinorUnits(string driver)
        {
            using (var pos = OpenTerminal(driver))
            {
                var purchase = pos.Purchase(12.34m, 0.50m);
                var confirm = pos.Confirm(purchase.PaymentInfo);

                Assert.True(purchase.Success);
                Assert.True(confirm.Success);
                var info = purchase.PaymentInfo;
                Assert.Equal("1284", info.Amount);
                Assert.False(string.IsNullOrEmpty(info.CardNumber));
                Assert.False(string.IsNullOrEmpty(info.TransactionRrn));
                Assert.False(string.IsNullOrEmpty(info.AuthCode));
                Assert.Equal("0", info.ResponseCode);
            }
        }

        [Theory]
        [InlineData("ingenico")]
        [InlineData("verifone")]
        public void Purchase_DeclinedGivesTheTerminalsCodesAndReleasesTheGate(string driver)
        {
            using (var pos = OpenTerminal(driver))
            {
                var declined = pos.Purchase(0m, 0m);

                Assert.False(declined.Success);
                Assert.NotEqual("0", declined.PaymentInfo.ResponseCode);
                Assert.False(pos.IsBusy);
            }
        }

        [Theory]
        [InlineData("ingenico")]
        [InlineData("verifone")]
        public void PurchaseAndConfirm_FailWhenNothingCanFollow(string driver)
        {
            using (var pos = new PosTerminal(LoadSettings(), CreateDevice(driver)))
            {
                // Before Open, Purchase fails at once with error code 999 and no terminal
                // involved.
                var beforeOpen = pos.Purchase(12.34m, 0.50m);
                Assert.False(beforeOpen.Success);
                Assert.Equal(999, beforeOpen.ErrorCode);

                Assert.True(pos.Open(Port));
                var stopwatch = Stopwatch.StartNew();
                var nothingWaiting = pos.Confirm(new PaymentInfo());
                Assert.False(nothingWaiting.Success);
                Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(1));
                Assert.False(pos.IsBusy);
            }
        }

        [Theory]
        [InlineData("ingenico")]
        [InlineData("verifone")]
        public void ConfirmFillsOnlyTheEmptyFields(string driver)
        {
            using (var pos = OpenTerminal(driver))
            {
                var purchase = pos.Purchase(12.34m, 0.50m);
                // The host's preset AuthCode must survive Confirm, while empty fields such as
                // TransactionRrn and Amount are filled from the terminal.
                var paymentInfo = new PaymentInfo { AuthCode = "HOST01", ResultCode = "host" };
                var confirm = pos.Confirm(paymentInfo);

                Assert.True(purchase.Success);
                Assert.True(confirm.Success);
                // Confirm fills and returns the very object it was given, not a copy.
                Assert.Same(paymentInfo, confirm.PaymentInfo);
                Assert.Equal("HOST01", paymentInfo.AuthCode);
                Assert.Equal(purchase.PaymentInfo.TransactionRrn, paymentInfo.TransactionRrn);
                Assert.Equal("1284", paymentInfo.Amount);
                // Ingenico always refreshes the result codes; Verifone keeps what the host had.
                Assert.Equal(driver == "ingenico" ? "0" : "host", paymentInfo.ResultCode);
            }
        }

        [Theory]
        [InlineData("ingenico")]
        [InlineData("verifone")]
        public void AbortEndsAWaitingPurchaseOrVoidsAnUnconfirmedOne(string driver)
        {
            using (var pos = OpenTerminal(driver))
            {
                // Nothing running: nothing is sent, so Abort does not wait out its 2-second spacing.
                var stopwatch = Stopwatch.StartNew();
                pos.Abort();
                var idleAbortTime = stopwatch.Elapsed;

                var waiting = Task.Run(() => pos.Purchase(12.34m, 0.50m));
                Thread.Sleep(500);
                pos.Abort();
                var aborted = waiting.Result;

                var approved = pos.Purchase(12.34m, 0.50m);
                var abortThread = new Thread(pos.Abort);
                abortThread.Start();
                abortThread.Join();
                var confirm = pos.Confirm(approved.PaymentInfo);

                Assert.True(idleAbortTime < TimeSpan.FromSeconds(1));
                Assert.False(aborted.Success);
                Assert.True(approved.Success);
                Assert.False(confirm.Success);
                Assert.False(pos.IsBusy);
            }
        }

        [Theory]
        [InlineData("ingenico")]
        [InlineData("verifone")]
        public void SettlementClosesTheBatchAndCollectTotalsReadsIt(string driver)
        {
            var device = CreateDevice(driver);
            using (var pos = OpenTerminal(driver, device))
            {
                var purchase = pos.Purchase(12.34m, 0.50m);
                var confirm = pos.Confirm(purchase.PaymentInfo);
                Assert.True(confirm.Success);

                Assert.True(pos.Settlement());
                // CollectTotals is called on the device itself and reads the totals that
                // Settlement closed: one confirmed sale of 1284 and no cancellations.
                var totals = device.CollectTotals();
                Assert.Equal(1284u, totals.TotalsDebitAmt);
                Assert.Equal(1u, totals.TotalsDebitNum);
                Assert.Equal(0u, totals.TotalsCancelledNum);
                if (driver == "verifone")
                {
                    Assert.Equal(1284u, totals.TotalsCreditAmt);
                    Assert.Equal(1u, totals.TotalsCreditNum);
                }
            }
        }

        [Theory]
        [InlineData("ingenico")]
        [InlineData("verifone")]
        public void PaymentStateChangesReachTheHost(string driver)
        {
            using (var pos = OpenTerminal(driver))
            {
                var states = new List<PosOperationStatus>();
                var senders = new List<object>();
                pos.PaymentStateChanged += (sender, e) =>
                {
                    lock (states)
                    {
                        senders.Add(sender);
                        states.Add(e.Status);
                    }
                };

                var purchase = pos.Purchase(12.34m, 0.50m);
                pos.Confirm(purchase.PaymentInfo);
                // The pause gives the last status events time to arrive before the list is read.
                Thread.Sleep(200);

                lock (states)
                {
                    // Each stage of the purchase must be reported exactly once and in this order.
                    Assert.Equal(new[]
                    {
                        PosOperationStatus.WaitingForCard, PosOperationStatus.WaitingForPin,
                        PosOperationStatus.Authorization, PosOperationStatus.Approved
                    }, states.ToArray());
                    // The sender must be the PosTerminal itself, not the device, so the host sees
                    // the object it subscribed to.
                    Assert.All(senders, sender => Assert.Same(pos, sender));
                }
            }
        }

        [Fact]
        public void VerifoneTexts_MapToStatusesAndAnUnknownTextToNone()
        {
            // The lookup compares the exact text, so a known word gives its status and any other
            // text, here a word that is not listed, gives None.
            Assert.Equal(PosOperationStatus.Declined, VerifoneTextStatusDictionary.GetState("ВІДХИЛЕНО"));
            Assert.Equal(PosOperationStatus.None, VerifoneTextStatusDictionary.GetState("ДЯКУЄМО"));
        }

        [Theory]
        [InlineData("ingenico")]
        [InlineData("verifone")]
        public void CloseAndDispose(string driver)
        {
            var device = CreateDevice(driver);
            var pos = OpenTerminal(driver, device);
            pos.Close();
            Assert.False(pos.IsInitialized);
            Assert.False(pos.Ping());

            var relayed = 0;
            var raised = 0;
            pos.PaymentStateChanged += (sender, e) => Interlocked.Increment(ref relayed);
            device.PaymentStateChanged += (sender, e) => Interlocked.Increment(ref raised);
            // After Dispose the device still works and raises events (raised > 0), but the
            // disposed terminal must no longer relay them (relayed stays 0).
            pos.Dispose();

            Assert.True(device.Open(Port, 30));
            Assert.True(device.OpenPing());
            Assert.True(device.Purchase(1m, 0m));
            Assert.True(device.Confirm());
            Thread.Sleep(200);
            device.Close();
            Assert.True(raised > 0);
            Assert.Equal(0, relayed);
        }

        [Fact]
        public void CommandsAreSpacedAcrossInstances()
        {
            // Unmodified settings keep the one-second delay. The test expects the spacing to hold
            // across two PosTerminal instances with two different drivers, and the 0.9-second
            // bound leaves room for timer resolution.
            var settingsManager = new SettingsManager(SettingsFile);
            using (var ingenico = new PosTerminal(settingsManager, new PosIngenico()))
            using (var verifone = new PosTerminal(settingsManager, new PosVerifone()))
            {
                Assert.True(ingenico.Open(Port));
                Assert.True(verifone.Open(Port));

                ingenico.Ping();
                var stopwatch = Stopwatch.StartNew();
                verifone.Ping();

                Assert.True(stopwatch.Elapsed > TimeSpan.FromSeconds(0.9));
            }
        }
    }
}
