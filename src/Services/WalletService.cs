using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NBitcoin;
using SyviTra.BlockBookApi.Models;
using SyviTra.Models;
using Xamarin.Essentials;

namespace SyviTra.Services
{
    /// <summary>
    /// The device's BIP44 wallet (m/44'/0'/0', P2PKH on mainnet), whose mnemonic is kept in
    /// SecureStorage.
    /// </summary>
    public class WalletService
    {
        private const string MnemonicKey = "Mnemonic";
        private static readonly KeyPath AccountPath = new KeyPath("44'/0'/0'");

        private readonly object _gate = new object();
        private ExtKey _masterKey;
        private UserWallet _userWallet;

        /// <summary>
        /// The stored wallet; on first use with nothing stored, a new 24-word mnemonic is made and
        /// stored.
        /// </summary>
        public UserWallet UserWallet
        {
            get
            {
                lock (_gate)
                {
                    if (_userWallet == null)
                    {
                        var words = SecureStorage.GetAsync(MnemonicKey).GetAwaiter().GetResult();
                        if (words == null)
                        {
                            words = new Mnemonic(Wordlist.English, WordCount.TwentyFour).ToString();
                            SecureStorage.SetAsync(MnemonicKey, words).GetAwaiter().GetResult();
                        }
                        Load(new Mnemonic(words, Wordlist.English));
                    }
                    return _userWallet;
                }
            }
        }

        private void Load(Mnemonic mnemonic)
        {
            _masterKey = mnemonic.DeriveExtKey();
            _userWallet = new UserWallet
            {
                Mnemonic = mnemonic.ToString(),
                XPub = _masterKey.Derive(AccountPath).Neuter().ToString(Network.Main)
            };
        }

        /// <summary>The key of each UTXO's address, found by the UTXO's derivation path.</summary>
        public List<BitcoinSecret> GetUnspentSecrets(List<Utxo> utxos)
        {
            _ = UserWallet; // loads _masterKey on first use
            return utxos.Select(utxo => _masterKey.Derive(KeyPath.Parse(utxo.Path)).PrivateKey.GetBitcoinSecret(Network.Main)).ToList();
        }

        public string GetUnusedAddress(XpubDetails xpubDetails) => GetUnusedAddress(xpubDetails, 0);

        public string GetUnusedChangeAddress(XpubDetails xpubDetails) => GetUnusedAddress(xpubDetails, 1);

        /// <summary>The first address of the chain (0 receive, 1 change) that has no transfers.</summary>
        private string GetUnusedAddress(XpubDetails xpubDetails, uint chain)
        {
            var used = xpubDetails.Tokens.Where(token => token.Transfers > 0).Select(token => token.Name).ToHashSet();
            var chainKey = ExtPubKey.Parse(UserWallet.XPub, Network.Main).Derive(chain);
            for (uint index = 0; ; index++)
            {
                var address = chainKey.Derive(index).PubKey.GetAddress(ScriptPubKeyType.Legacy, Network.Main).ToString();
                if (!used.Contains(address)) return address;
            }
        }

        /// <summary>
        /// Replaces the device's wallet with the one of the given phrase; false, and nothing changed,
        /// when the phrase is no valid mnemonic.
        /// </summary>
        public async Task<bool> RestoreNewWallet(string seed)
        {
            Mnemonic mnemonic;
            try
            {
                mnemonic = new Mnemonic(seed, Wordlist.English);
            }
            catch (Exception)
            {
                return false;
            }
            if (!mnemonic.IsValidChecksum) return false;

            await SecureStorage.SetAsync(MnemonicKey, mnemonic.ToString());
            lock (_gate)
            {
                Load(mnemonic);
            }
            return true;
        }
    }
}
