/*
 * Holds the types that Api.GetTransactionsFromXpub fills from a Blockbook xpub reply, with JSON
 * names matched case-insensitively and numbers that may arrive as strings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SyviTra.BlockBookApi.Models
{
    public class XpubTransactions
    {
        [JsonPropertyName("transactions")]
        public List<XpubTransaction> Transactions { get; set; }
    }

    public class XpubTransaction
    {
        public string Txid { get; set; }
        public List<TxPart> Vin { get; set; }
        public List<TxPart> Vout { get; set; }
        public long Fees { get; set; }
        public long BlockTime { get; set; }
        public int Confirmations { get; set; }
    }

    /// <summary>An input or an output: the addresses it belongs to and its value in satoshis.</summary>
    public class TxPart
    {
        /// <summary>
        /// Starts as an empty list, so an input or output whose JSON has no addresses field still
        /// gives an empty list.
        /// </summary>
        public List<string> Addresses { get; set; } = new List<string>();
        public long Value { get; set; }
    }
}
