// Stand-in for ZXing.Net.Mobile's camera scanner, which is not served: the code in front of the
// camera is the text of the file named by the setting SCANNER_FILE. Without that file the scan
// gives null, as a cancelled scan does.
using System;
using System.IO;
using System.Threading.Tasks;
using ZXing;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanner
    {
        public Task<Result> Scan()
        {
            var path = Environment.GetEnvironmentVariable("SCANNER_FILE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return Task.FromResult<Result>(null);
            }
            var text = File.ReadAllText(path).Trim();
            return Task.FromResult(new Result(text, null, Array.Empty<ResultPoint>(), BarcodeFormat.QR_CODE));
        }
    }
}
