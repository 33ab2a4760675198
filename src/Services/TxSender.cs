/*
 * Builds, signs, verifies and broadcasts a main-network payment from the wallet's unspent outputs.
 * It uses the keys, the UTXO list and the change address held by WalletDataProvider. The
 * constructor captures the fee rate, amount and addresses once. Send chooses between a build that
 * takes the fee out of the amount and one that adds it on top, and on a funds shortfall it hands
 * over to ReduceFeeAndSend, which rebuilds with a new builder. GetTotalFee builds a separate
 * throwaway transaction only to size the fee.
 */
using SyviTra.BlockBookApi.Models;
using NBitcoin;
using System.Collections.Generic;
using System.Linq;

namespace SyviTra.Services
{
    class TxSender
    {
        private Transaction _transaction;
        private TransactionBuilder _transactionBuilder;
        private readonly decimal _fee;
        private readonly decimal _amount;
        private readonly BitcoinAddress _destinationAddress;
        private readonly BitcoinAddress _changeAddress;
        readonly WalletDataProvider _walletDataProvider;

        /// <summary>
        /// Reads UnusedChangeAddress at construction, so the provider must already have loaded
        /// wallet data; both addresses are parsed for the main network, and parsing throws on an
        /// invalid string.
        /// </summary>
        public TxSender(decimal fee, decimal amount, string destination, WalletDataProvider walletDataProvider)
        {
            _walletDataProvider = walletDataProvider;
            _fee = fee;
            _amount = amount;
            _destinationAddress = BitcoinAddress.Create(destination, Network.Main);
            _changeAddress = BitcoinAddress.Create(_walletDataProvider.UnusedChangeAddress, Network.Main);
            _transaction = Transaction.Create(Network.Main);
            _transactionBuilder = Network.Main.CreateTransactionBuilder();
        }

        /// <summary>
        /// Returns false only when the built transaction fails verification, on the first try or on
        /// the not-enough-funds retry.
        /// </summary>
        public bool Send()
        {
            try
            {
                var feeRate = new FeeRate(_fee);

                var secrets = new List<ISecret>(_walletDataProvider.UtxoBitcoinSecrets).ToArray();
                var coins = GetUnspentCoins();

                var amountToSend = new Money(_amount, MoneyUnit.BTC);
                // Sums the coins in satoshis and converts the total to BTC, e.g. coins of 30000
                // and 20000 satoshis give 0.0005.
                var totalOutValue = new Money(coins.Sum(_ => (long)_.Amount)).ToDecimal(MoneyUnit.BTC);
                var totalFee = GetTotalFee(_fee);

                // When the amount plus the estimated fee reaches or passes the coin total, the fee
                // is taken out of the sent amount and fixed at totalFee, e.g. coins 0.0005, amount
                // 0.0005 and fee 0.00001 give an output of 0.00049.
                if (totalFee + amountToSend.ToDecimal(MoneyUnit.BTC) >= totalOutValue)
                {
                    _transaction = _transactionBuilder
                        .AddKeys(secrets)
                        .AddCoins(coins)
                        .Send(_destinationAddress, amountToSend)
                        .SubtractFees()
                        .SetChange(_changeAddress, NBitcoin.ChangeType.All)
                        .SendFees(new Money(totalFee, MoneyUnit.BTC))
                        .BuildTransaction(true);
                }
                else
                {
                    // Otherwise the recipient gets the full amount, the fee estimated from feeRate
                    // is added through SendEstimatedFeesSplit, and the rest goes back as change.
                    _transaction = _transactionBuilder
                        .AddKeys(secrets)
                        .AddCoins(coins)
                        .Send(_destinationAddress, amountToSend)
                        .SetChange(_changeAddress, NBitcoin.ChangeType.All)
                        .SendEstimatedFeesSplit(feeRate)
                        .BuildTransaction(true);
                }

                var hex = _transaction.ToHex();
                // The hex is taken before verification but broadcast only when Verify passes; a
                // failing transaction is dropped and false is returned.
                var isValid = _transactionBuilder.Verify(_transaction);

                if (isValid)
                {
                    _walletDataProvider.Api.BroadcastTx(hex);
                    return true;
                }
                return false;
            }
            catch (NotEnoughFundsException notEnoughMoneyException)
            {
                // The shortfall reported by the builder is re-read as Money through its string
                // form and passed to the retry.
                var missingFee = Money.Parse(notEnoughMoneyException.Missing.ToString());
                return ReduceFeeAndSend(missingFee);
            }
        }

        /// <summary>
        /// Retries after a shortfall, using a fresh builder because the previous one already holds
        /// keys and coins. Like Send, it broadcasts only a transaction that passes verification, and
        /// returns whether it did.
        /// </summary>
        bool ReduceFeeAndSend(Money missingFee)
        {
            var secrets = new List<ISecret>(_walletDataProvider.UtxoBitcoinSecrets).ToArray();
            var coins = GetUnspentCoins();
            var amountToSend = new Money(_amount, MoneyUnit.BTC);
            var feeRate = new FeeRate(_fee);

            // A shortfall at least as large as the amount switches to a fixed rate of 5 and
            // subtracts the fee from the unchanged amount.
            if (missingFee >= amountToSend)
            {
                feeRate = new FeeRate(5m);
                _transactionBuilder = Network.Main.CreateTransactionBuilder();
                _transaction = _transactionBuilder
                .AddKeys(secrets)
                .AddCoins(coins)
                .Send(_destinationAddress, amountToSend)
                .SubtractFees()
                .SetChange(_changeAddress, NBitcoin.ChangeType.All)
                .SendEstimatedFees(feeRate)
                .BuildTransaction(true);

                var hex = _transaction.ToHex();
                if (!_transactionBuilder.Verify(_transaction)) return false;
                _walletDataProvider.Api.BroadcastTx(hex);
                return true;
            }

            // A smaller shortfall is taken off the amount, and the fee is then subtracted at the
            // original rate, e.g. an amount of 0.01 with 0.0002 missing sends 0.0098 less the fee.
            amountToSend = amountToSend - missingFee;
            _transactionBuilder = Network.Main.CreateTransactionBuilder();
            _transaction = _transactionBuilder
            .AddKeys(secrets)
            .AddCoins(coins)
            .Send(_destinationAddress, amountToSend)
            .SubtractFees()
            .SetChange(_changeAddress, NBitcoin.ChangeType.All)
            .SendEstimatedFees(feeRate)
            .BuildTransaction(true);

            var hexTrans = _transaction.ToHex();
            if (!_transactionBuilder.Verify(_transaction)) return false;
            _walletDataProvider.Api.BroadcastTx(hexTrans);
            return true;
        }

        /// <summary>
        /// Turns every UTXO from the provider into an NBitcoin Coin, taking its value as satoshis
        /// and its script from the UTXO's address on the main network.
        /// </summary>
        private List<Coin> GetUnspentCoins()
        {
            var coinList = new List<Coin>();
            foreach (Utxo utxo in _walletDataProvider.UtxoList)
            {
                var coin = new Coin(
                    fromTxHash: new uint256(utxo.Txid),
                    fromOutputIndex: (uint)utxo.Vout,
                    amount: Money.Satoshis(utxo.Value),
                    scriptPubKey: BitcoinAddress.Create(utxo.Address, Network.Main).ScriptPubKey);
                coinList.Add(coin);
            }
            return coinList;
        }

        /// <summary>
        /// Builds a full signed transaction at a nominal rate of 1 only to fix its size, then asks
        /// the builder what that size would cost at feeRate, returned in BTC; its own builder keeps
        /// Send's builder empty.
        /// </summary>
        public decimal GetTotalFee(decimal feeRate)
        {
            var builder = Network.Main.CreateTransactionBuilder();
            var secrets = new List<ISecret>(_walletDataProvider.UtxoBitcoinSecrets).ToArray();
            var coins = GetUnspentCoins();
            var amount = new Money(_amount, MoneyUnit.BTC);

            var transaction = builder
                .AddKeys(secrets)
                .AddCoins(coins)
                .Send(_destinationAddress, amount)
                .SubtractFees()
                .SetChange(_changeAddress, NBitcoin.ChangeType.All)
                .SendEstimatedFees(new FeeRate(1m))
                .BuildTransaction(true);
            var fee = builder.EstimateFees(transaction, new FeeRate(feeRate));
            return fee.ToDecimal(MoneyUnit.BTC);
        }
    }
}
