/*
 * The keys under which PaymentInfo keeps its fields. PaymentInfoKeys lists the fields that the
 * drivers fill from the terminal.
 */
using System.Collections.Generic;

namespace Garvifen.BusinessObjects.DataKeys
{
    /// <summary>
    /// PaymentInfo stores each field in its dictionary under one of these strings, so changing a
    /// value here changes the stored key but not the property name.
    /// </summary>
    public static class PosDataKeys
    {
        public const string CardHolderName = "CardHolderName";
        public const string CardNumber = "CardNumber";
        public const string TransactionRrn = "TransactionRrn";
        public const string Amount = "Amount";
        public const string AuthCode = "AuthCode";
        public const string CurrencyCode = "CurrencyCode";
        public const string ExpDate = "ExpDate";
        public const string InvoiceNum = "InvoiceNum";
        public const string IssuerName = "IssuerName";
        public const string PosTerminalId = "PosTerminalId";
        public const string PosMerchantId = "PosMerchantId";
        public const string ResponseCode = "ResponseCode";
        public const string ResultCode = "ResultCode";
        /// <summary>
        /// LastErrorCode is kept out of PaymentInfoKeys, so code that walks that list, such as the
        /// example's Print, skips it.
        /// </summary>
        public const string LastErrorCode = "LastErrorCode";

        /// <summary>
        /// The order of this array is the order in which callers that loop over it, such as the
        /// example's Print, list the fields.
        /// </summary>
        public static readonly IReadOnlyList<string> PaymentInfoKeys = new[]
        {
            CardHolderName, CardNumber, TransactionRrn, Amount, AuthCode, CurrencyCode, ExpDate,
            InvoiceNum, IssuerName, PosTerminalId, PosMerchantId, ResponseCode, ResultCode
        };
    }
}
