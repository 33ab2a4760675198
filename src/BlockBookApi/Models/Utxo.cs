/*
 * An unspent output that Api.GetUtxo reads from Blockbook: Value is in satoshis, and Path is the
 * key's derivation path.
 */
namespace SyviTra.BlockBookApi.Models
{
    public class Utxo
    {
        public string Txid { get; set; }
        public int Vout { get; set; }
        public long Value { get; set; }
        public string Address { get; set; }
        public string Path { get; set; }
        public int Confirmations { get; set; }
    }
}
