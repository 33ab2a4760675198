/*
 * Holds the account xpub and the mnemonic that WalletService loads or restores.
 */
namespace SyviTra.Models
{
    public class UserWallet
    {
        public string XPub { get; set; }
        public string Mnemonic { get; set; }
    }
}
