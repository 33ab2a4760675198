/*
 * An xpub's balances in satoshis and its used addresses, as Api reads them; WalletService treats
 * each token with transfers as a used address.
 */
using System.Collections.Generic;

namespace SyviTra.BlockBookApi.Models
{
    public class XpubDetails
    {
        public long Balance { get; set; }
        public long UnconfirmedBalance { get; set; }
        public long TotalReceived { get; set; }
        public long TotalSent { get; set; }
        /// <summary>
        /// This stays an empty list, not null, when the answer carries no tokens.
        /// </summary>
        public List<Token> Tokens { get; set; } = new List<Token>();
    }

    /// <summary>One address of the xpub that has transactions.</summary>
    public class Token
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public int Transfers { get; set; }
    }
}
