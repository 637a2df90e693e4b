// Stands in for the maker's native licence check (CheckLicense): it reads the key through the decoder, which refuses every key.
using System;
using System.Globalization;
using System.IO;

namespace ZalriNia.Utilities.NativeWrappers
{
    public enum GfdConsts
    {
        PRODUCT_EDITION = 0,
        TOTAL_SEAT = 1,
        PARTIAL_EVALUATION = 2
    }

    public class CheckLicense : IDisposable
    {
        private readonly GFD.Decoder _decoder = new GFD.Decoder();
        private readonly bool _decoded;
        private readonly string _emailSecurityPath;

        public CheckLicense(uint productId, string productKey, string emailSecurityPath)
        {
            _decoded = _decoder.Init((int)productId) && _decoder.Decode(productKey);
            _emailSecurityPath = emailSecurityPath;
        }

        // A key that is not decoded licenses nothing: no user, no evaluation day, no grace day.
        public bool IsEvalExpired
        {
            get { return !_decoded; }
        }

        public bool IsAboveUserLimit
        {
            get { return !_decoded; }
        }

        public bool IsGracePeriodExpired
        {
            get { return !_decoded; }
        }

        public void AboveUserLimitGPNotification(out int daysLeft)
        {
            daysLeft = 0;
        }

        public bool IsExtendedEvalExpired(out int daysLeft)
        {
            daysLeft = 0;
            return !_decoded;
        }

        public bool IsFlagSet(uint flag)
        {
            return _decoded && _decoder.IsFlagSet((int)flag);
        }

        // The time of the first licence check, kept in the product's folder.
        public DateTime InstallTime
        {
            get
            {
                string file = Path.Combine(_emailSecurityPath, "install.time");
                if (!File.Exists(file))
                    File.WriteAllText(file, DateTime.Now.ToString("o", CultureInfo.InvariantCulture));

                return DateTime.Parse(File.ReadAllText(file), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
        }

        public void Dispose()
        {
        }
    }
}
