/*
 * What a payment and a settlement give back to the host program. PaymentInfo keeps its fields by
 * the keys of PosDataKeys, so that the drivers can merge two infos key by key.
 */
using System.Collections.Generic;
using Garvifen.BusinessObjects.DataKeys;

namespace Interfaces.PosTerminal.Models
{
    /// <summary>
    /// Each typed property is only a view over one dictionary entry, so setting AuthCode and
    /// calling SetValue(PosDataKeys.AuthCode, ...) change the same field.
    /// </summary>
    public class PaymentInfo
    {
        /// <summary>
        /// The default comparer is ordinal and case-sensitive, so "amount" and "Amount" would be
        /// two separate entries.
        /// </summary>
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public string CardHolderName { get => Value(PosDataKeys.CardHolderName); set => SetValue(PosDataKeys.CardHolderName, value); }
        public string CardNumber { get => Value(PosDataKeys.CardNumber); set => SetValue(PosDataKeys.CardNumber, value); }
        public string TransactionRrn { get => Value(PosDataKeys.TransactionRrn); set => SetValue(PosDataKeys.TransactionRrn, value); }
        public string Amount { get => Value(PosDataKeys.Amount); set => SetValue(PosDataKeys.Amount, value); }
        public string AuthCode { get => Value(PosDataKeys.AuthCode); set => SetValue(PosDataKeys.AuthCode, value); }
        public string CurrencyCode { get => Value(PosDataKeys.CurrencyCode); set => SetValue(PosDataKeys.CurrencyCode, value); }
        public string ExpDate { get => Value(PosDataKeys.ExpDate); set => SetValue(PosDataKeys.ExpDate, value); }
        public string InvoiceNum { get => Value(PosDataKeys.InvoiceNum); set => SetValue(PosDataKeys.InvoiceNum, value); }
        public string IssuerName { get => Value(PosDataKeys.IssuerName); set => SetValue(PosDataKeys.IssuerName, value); }
        public string PosTerminalId { get => Value(PosDataKeys.PosTerminalId); set => SetValue(PosDataKeys.PosTerminalId, value); }
        public string PosMerchantId { get => Value(PosDataKeys.PosMerchantId); set => SetValue(PosDataKeys.PosMerchantId, value); }
        public string ResponseCode { get => Value(PosDataKeys.ResponseCode); set => SetValue(PosDataKeys.ResponseCode, value); }
        public string ResultCode { get => Value(PosDataKeys.ResultCode); set => SetValue(PosDataKeys.ResultCode, value); }
        public string LastErrorCode { get => Value(PosDataKeys.LastErrorCode); set => SetValue(PosDataKeys.LastErrorCode, value); }

        /// <summary>
        /// The field kept under key, or null when it was never set.
        /// </summary>
        public string Value(string key)
        {
            string value;
            // A key that was explicitly set to null also gives null, so a caller cannot tell it
            // apart from a field that was never set.
            return _values.TryGetValue(key, out value) ? value : null;
        }

        public void SetValue(string key, string value)
        {
            // The indexer adds a new entry or overwrites an existing one, so a repeated key
            // replaces the old value instead of throwing as Add would, and null may be stored.
            _values[key] = value;
        }
    }

    /// <summary>
    /// The totals are unsigned whole numbers; the tests read TotalsDebitAmt as minor units, for
    /// example 1284 after one sale of 12.34 plus 0.50.
    /// </summary>
    public class SettlementInfo
    {
        public uint TotalsDebitAmt { get; set; }
        public uint TotalsDebitNum { get; set; }
        public uint TotalsCreditAmt { get; set; }
        public uint TotalsCreditNum { get; set; }
        public uint TotalsCancelledAmt { get; set; }
        public uint TotalsCancelledNum { get; set; }
    }

    public class PaymentOperationResult
    {
        /// <summary>
        /// This constructor leaves PaymentInfo null, so anyone who reads PaymentInfo from a failed
        /// result must check for null; the tests expect ErrorCode 999 for a purchase made before
        /// Open.
        /// </summary>
        public PaymentOperationResult(bool success, int errorCode)
        {
            Success = success;
            ErrorCode = errorCode;
        }

        /// <summary>
        /// This constructor leaves ErrorCode at 0, which therefore carries no meaning on a result
        /// that has an info.
        /// </summary>
        public PaymentOperationResult(bool success, PaymentInfo paymentInfo)
        {
            Success = success;
            PaymentInfo = paymentInfo;
        }

        /// <summary>
        /// The result's own fields are set only in the constructors, but the PaymentInfo it holds
        /// stays mutable, and Confirm fills that object in place.
        /// </summary>
        public bool Success { get; }

        public int ErrorCode { get; }

        public PaymentInfo PaymentInfo { get; }
    }
}
