/*
 * Maps the texts that a Verifone terminal shows during a payment to PosOperationStatus. PosVerifone
 * looks up each status text after re-encoding it; a text that is not listed gives None.
 */
using System.Collections.Generic;
using Interfaces.PosTerminal.Enums;

namespace PosTerminal
{
    public static class VerifoneTextStatusDictionary
    {
        private static readonly Dictionary<string, PosOperationStatus> States = new Dictionary<string, PosOperationStatus>
        {
            { "ВСТАВТЕ КАРТКУ", PosOperationStatus.WaitingForCard },
            { "ВВЕДІТЬ ПІН", PosOperationStatus.WaitingForPin },
            { "АВТОРИЗАЦІЯ", PosOperationStatus.Authorization },
            { "СХВАЛЕНО", PosOperationStatus.Approved },
            { "ВІДХИЛЕНО", PosOperationStatus.Declined }
        };

        public static PosOperationStatus GetState(string statusMessage)
        {
            PosOperationStatus state;
            return States.TryGetValue(statusMessage, out state) ? state : PosOperationStatus.None;
        }
    }
}
