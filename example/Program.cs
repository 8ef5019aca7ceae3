/*
 * A host program's part, in short: takes one payment on a terminal through PosTerminal and prints
 * each step. Usage: Example.exe ingenico|verifone <COM port> <sum> <commission>
 */
using System;
using System.Globalization;
using System.IO;
using Garvifen.BusinessObjects.DataKeys;
using Interfaces.PosTerminal.Models;
using log4net.Config;
using SettingsConfig;

namespace PosTerminal.Example
{
    public static class Program
    {
        /// <summary>
        /// Returns 2 when the argument count is not four and 1 when Open fails; otherwise 0. A port
        /// that is not a number from 0 to 255, or a sum that is not a decimal, throws from Parse
        /// instead of giving an exit code.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("Usage: Example.exe ingenico|verifone <COM port> <sum> <commission>");
                return 2;
            }
            // BasicConfigurator sets log4net to write to the console, so the library's log lines
            // mix with the status lines printed below.
            BasicConfigurator.Configure();
            var settingsManager = new SettingsManager(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings.xml"));
            // Only the exact text "verifone" picks the Verifone driver; any other first argument,
            // including a misspelt one, gets Ingenico.
            var device = args[0] == "verifone" ? (IPosDevice) new PosVerifone() : new PosIngenico();
            // The using block disposes the terminal on every way out, including the early return
            // of 1.
            using (var pos = new PosTerminal(settingsManager, device))
            {
                pos.PaymentStateChanged += (sender, e) => Console.WriteLine($"Status: {e.Status}");
                if (!pos.Open(byte.Parse(args[1])))
                {
                    Console.WriteLine($"Open COM{args[1]}: FAILED, no terminal answers there");
                    return 1;
                }
                Console.WriteLine($"Open COM{args[1]}: OK; model: {pos.GetModel()}; serial: {pos.GetSerial()}");
                // Invariant culture makes '.' the decimal separator on any locale, so "12.34"
                // parses the same everywhere.
                var purchase = pos.Purchase(decimal.Parse(args[2], CultureInfo.InvariantCulture), decimal.Parse(args[3], CultureInfo.InvariantCulture));
                Print("Purchase", purchase);
                Print("Confirm", pos.Confirm(purchase.PaymentInfo));
                Console.WriteLine($"CheckConnection: {pos.CheckConnection(10)}");
                Console.WriteLine($"Settlement: {pos.Settlement()}");
            }
            return 0;
        }

        private static void Print(string operation, PaymentOperationResult result)
        {
            Console.WriteLine($"{operation}: {(result.Success ? "OK" : "FAILED")}");
            // Fields print in PaymentInfoKeys order. A field that was never set interpolates as an
            // empty string, and LastErrorCode is never printed because it is not in that list.
            foreach (var key in PosDataKeys.PaymentInfoKeys)
                Console.WriteLine($"  {key} = {result.PaymentInfo.Value(key)}");
        }
    }
}
