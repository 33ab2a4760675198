// Stand-in for the Blockbook server's chain: a ledger of mined transactions that starts from the
// funding transactions of a JSON data file and grows with every transaction sent to it, and the
// price history that the CoinGecko stand-in answers from.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using NBitcoin;
using NBitcoin.Crypto;

namespace ChainServer
{
    public class Ledger
    {
        private const int Gap = 20;

        private record Entry(Transaction Tx, TxOut[] Spent, int Height, long Time);

        private readonly object _gate = new object();
        private readonly List<Entry> _entries = new List<Entry>();
        private readonly Dictionary<string, decimal[][]> _prices;

        public Ledger(string dataFile)
        {
            var data = JsonDocument.Parse(File.ReadAllText(dataFile)).RootElement;
            foreach (var funding in data.GetProperty("funding").EnumerateArray())
            {
                var from = BitcoinAddress.Create(funding.GetProperty("from").GetString(), Network.Main);
                var tx = Transaction.Create(Network.Main);
                // The funding transaction spends an output of the outside world that the ledger
                // does not hold; its outpoint only has to be unique.
                tx.Inputs.Add(new OutPoint(new uint256(Hashes.SHA256(Encoding.UTF8.GetBytes($"{from}:{_entries.Count}"))), 0));
                long paid = 0;
                foreach (var output in funding.GetProperty("outputs").EnumerateArray())
                {
                    var value = output.GetProperty("value").GetInt64();
                    paid += value;
                    tx.Outputs.Add(Money.Satoshis(value), BitcoinAddress.Create(output.GetProperty("address").GetString(), Network.Main));
                }
                var spent = new TxOut(Money.Satoshis(paid + funding.GetProperty("fee").GetInt64()), from);
                _entries.Add(new Entry(tx, new[] { spent }, _entries.Count + 1, funding.GetProperty("time").GetInt64()));
            }
            _prices = data.GetProperty("prices").EnumerateObject()
                .ToDictionary(p => p.Name, p => p.Value.Deserialize<decimal[][]>());
        }

        private int TipHeight => _entries.Count == 0 ? 0 : _entries[^1].Height;

        /// <summary>The xpub's P2PKH addresses with their paths: each chain up to a gap of unused ones.</summary>
        private Dictionary<string, string> DeriveAddresses(string xpub)
        {
            var key = ExtPubKey.Parse(xpub, Network.Main);
            var used = new HashSet<string>(_entries.SelectMany(e => e.Tx.Outputs).Select(AddressOf));
            var addresses = new Dictionary<string, string>();
            foreach (var chain in new uint[] { 0, 1 })
            {
                var chainKey = key.Derive(chain);
                for (uint index = 0, unused = 0; unused < Gap; index++)
                {
                    var address = chainKey.Derive(index).PubKey.GetAddress(ScriptPubKeyType.Legacy, Network.Main).ToString();
                    addresses[address] = $"m/44'/0'/{key.Child & 0x7fffffff}'/{chain}/{index}";
                    unused = used.Contains(address) ? 0 : unused + 1;
                }
            }
            return addresses;
        }

        private static string AddressOf(TxOut output) =>
            output.ScriptPubKey.GetDestinationAddress(Network.Main)?.ToString();

        private static string[] AddressesOf(TxOut output) =>
            AddressOf(output) is string address ? new[] { address } : Array.Empty<string>();

        private bool IsSpent(uint256 txid, int vout) =>
            _entries.Any(e => e.Tx.Inputs.Any(i => i.PrevOut.Hash == txid && i.PrevOut.N == vout));

        public object Xpub(string xpub)
        {
            lock (_gate)
            {
                var own = DeriveAddresses(xpub);
                var entries = _entries
                    .Where(e => e.Tx.Outputs.Concat(e.Spent).Any(o => own.ContainsKey(AddressOf(o) ?? "")))
                    .OrderByDescending(e => e.Height).ToList();
                var tokens = own.Select(a => new
                {
                    type = "XPUBAddress",
                    name = a.Key,
                    path = a.Value,
                    transfers = entries.Count(e => e.Tx.Outputs.Concat(e.Spent).Any(o => AddressOf(o) == a.Key)),
                    decimals = 8,
                    totalReceived = Received(entries, a.Key),
                    totalSent = Sent(entries, a.Key),
                }).Where(t => t.transfers > 0).ToList();
                long received = tokens.Sum(t => t.totalReceived), sent = tokens.Sum(t => t.totalSent);
                // The paging fields are fixed at one page, every matching transaction is listed,
                // and unconfirmedBalance is always "0". Blockbook splits xpub transactions into
                // pages and counts mempool transactions as unconfirmed.
                return new
                {
                    page = 1,
                    totalPages = 1,
                    itemsOnPage = 1000,
                    address = xpub,
                    balance = (received - sent).ToString(),
                    totalReceived = received.ToString(),
                    totalSent = sent.ToString(),
                    unconfirmedBalance = "0",
                    unconfirmedTxs = 0,
                    txs = entries.Count,
                    transactions = entries.Select(ToBlockbookTx).ToList(),
                    usedTokens = tokens.Count,
                    tokens = tokens.Select(t => new
                    {
                        t.type, t.name, t.path, t.transfers, t.decimals,
                        balance = (t.totalReceived - t.totalSent).ToString(),
                        totalReceived = t.totalReceived.ToString(),
                        totalSent = t.totalSent.ToString(),
                    }),
                };
            }
        }

        private static long Received(IEnumerable<Entry> entries, string address) =>
            entries.SelectMany(e => e.Tx.Outputs).Where(o => AddressOf(o) == address).Sum(o => o.Value.Satoshi);

        private static long Sent(IEnumerable<Entry> entries, string address) =>
            entries.SelectMany(e => e.Spent).Where(o => AddressOf(o) == address).Sum(o => o.Value.Satoshi);

        private object ToBlockbookTx(Entry entry)
        {
            var txid = entry.Tx.GetHash();
            long valueIn = entry.Spent.Sum(o => o.Value.Satoshi), valueOut = entry.Tx.Outputs.Sum(o => o.Value.Satoshi);
            // blockHash is a SHA-256 of the height's bytes, not the hash of a block header as in
            // Blockbook.
            return new
            {
                txid = txid.ToString(),
                version = entry.Tx.Version,
                vin = entry.Tx.Inputs.Select((input, n) => new
                {
                    txid = input.PrevOut.Hash.ToString(),
                    vout = input.PrevOut.N,
                    n,
                    addresses = AddressesOf(entry.Spent[n]),
                    isAddress = AddressOf(entry.Spent[n]) != null,
                    value = entry.Spent[n].Value.Satoshi.ToString(),
                }),
                vout = entry.Tx.Outputs.Select((output, n) => new
                {
                    value = output.Value.Satoshi.ToString(),
                    n,
                    spent = IsSpent(txid, n),
                    hex = output.ScriptPubKey.ToHex(),
                    addresses = AddressesOf(output),
                    isAddress = AddressOf(output) != null,
                }),
                blockHash = new uint256(Hashes.SHA256(BitConverter.GetBytes(entry.Height))).ToString(),
                blockHeight = entry.Height,
                confirmations = TipHeight - entry.Height + 1,
                blockTime = entry.Time,
                value = valueOut.ToString(),
                valueIn = valueIn.ToString(),
                fees = (valueIn - valueOut).ToString(),
                hex = entry.Tx.ToHex(),
            };
        }

        public object Utxos(string xpub)
        {
            lock (_gate)
            {
                var own = DeriveAddresses(xpub);
                return _entries.OrderByDescending(e => e.Height).SelectMany(e => e.Tx.Outputs.Select((output, n) => (e, output, n)))
                    .Where(u => own.ContainsKey(AddressOf(u.output) ?? "") && !IsSpent(u.e.Tx.GetHash(), u.n))
                    .Select(u => new
                    {
                        txid = u.e.Tx.GetHash().ToString(),
                        vout = u.n,
                        value = u.output.Value.Satoshi.ToString(),
                        height = u.e.Height,
                        confirmations = TipHeight - u.e.Height + 1,
                        address = AddressOf(u.output),
                        path = own[AddressOf(u.output)],
                    }).ToList();
            }
        }

        /// <summary>
        /// Checks the transaction against the ledger and mines it in a new block; returns its id, or
        /// throws InvalidOperationException with the reason it is refused.
        /// </summary>
        public string Send(string hex)
        {
            lock (_gate)
            {
                Transaction tx;
                try
                {
                    tx = Transaction.Parse(hex.Trim(), Network.Main);
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException($"Invalid transaction: {e.Message}");
                }
                var spent = new TxOut[tx.Inputs.Count];
                foreach (var input in tx.Inputs.AsIndexedInputs())
                {
                    var source = _entries.FirstOrDefault(e => e.Tx.GetHash() == input.PrevOut.Hash);
                    if (source == null || input.PrevOut.N >= source.Tx.Outputs.Count)
                        throw new InvalidOperationException($"Input {input.Index}: unknown output {input.PrevOut}");
                    if (IsSpent(input.PrevOut.Hash, (int)input.PrevOut.N))
                        throw new InvalidOperationException($"Input {input.Index}: output {input.PrevOut} is already spent");
                    spent[input.Index] = source.Tx.Outputs[input.PrevOut.N];
                    if (!input.VerifyScript(spent[input.Index], out ScriptError error))
                        throw new InvalidOperationException($"Input {input.Index}: script does not verify ({error})");
                }
                // A zero-fee transaction, whose outputs equal its inputs, passes this check. A
                // Bitcoin node with default settings refuses transactions that pay less than its
                // minimum relay fee.
                if (tx.Inputs.Count == 0 || spent.Sum(o => o.Value.Satoshi) < tx.Outputs.Sum(o => o.Value.Satoshi))
                    throw new InvalidOperationException("Outputs exceed inputs");
                // Each accepted transaction is mined at once in a block of its own at the next
                // height, so every earlier entry gains a confirmation: with the tip at 5, the new
                // entry gets height 6, and an entry at height 3 then shows 6 - 3 + 1 = 4. With
                // Blockbook, a sent transaction first waits unconfirmed in the mempool.
                _entries.Add(new Entry(tx, spent, TipHeight + 1, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
                return tx.GetHash().ToString();
            }
        }

        public List<string> SupportedCurrencies => _prices.Keys.ToList();

        /// <summary>
        /// The price points of the last <paramref name="days"/> days, as [unix ms, price]; the data
        /// file gives each point as [seconds before now, price].
        /// </summary>
        public object MarketChart(string currency, string days)
        {
            if (!_prices.TryGetValue(currency, out var points)) return null;
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var window = (days == "max" ? decimal.MaxValue / 1000 : decimal.Parse(days)) * 86400;
            return new
            {
                prices = points.Where(p => p[0] <= window).OrderByDescending(p => p[0])
                    .Select(p => new[] { now - p[0] * 1000, p[1] }).ToList(),
            };
        }
    }
}
