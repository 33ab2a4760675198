/*
 * A flat record of one wallet transaction: Incoming gives its direction, and Fee is a whole
 * number, unlike the decimal Value and Price.
 */
using System;

namespace SyviTra.Models
{
    public class TransactionModel
    {
        public DateTime Time { get; set; }
        public decimal Value { get; set; }
        public decimal Price { get; set; }
        public int Confirmations { get; set; }
        public bool Incoming { get; set; }
        public string TxId { get; set; }
        public long Fee { get; set; }
        public string[] SourceAddressList { get; set; }
        public string[] DestinationAddressList { get; set; }
    }
}
