// Stand-in for the host program's DentalData.PBKDF2: password-based key derivation (PBKDF2, RFC 2898) for the
// password-protected WebGL/HTML export; the derived key and the salt are handed to the exporter as hex text.
namespace DentalData
{
    public class PBKDF2
    {
        public enum HashAlgorithm { HMAC_SHA1, HMAC_SHA256, HMAC_SHA512 }

        private readonly HashAlgorithm _algorithm;
        private readonly int _iterations;
        private readonly int _keyLength;
        private readonly int _saltLength;
        private byte[] _salt;

        public PBKDF2(HashAlgorithm algorithm, int iterations, int keyLength, int saltLength)
        {
            _algorithm = algorithm;
            _iterations = iterations;
            _keyLength = keyLength;
            _saltLength = saltLength;
        }

        public string PlainText { get; set; }

        /// <summary>Draws a new random salt, used by the next Compute.</summary>
        public string GenerateSalt()
        {
            _salt = new byte[_saltLength];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(_salt);
            }
            return ToHex(_salt);
        }

        /// <summary>The key derived from PlainText and the salt.</summary>
        public string Compute()
        {
            if (_salt == null)
                GenerateSalt();
            var name = _algorithm == HashAlgorithm.HMAC_SHA1 ? System.Security.Cryptography.HashAlgorithmName.SHA1
                : _algorithm == HashAlgorithm.HMAC_SHA512 ? System.Security.Cryptography.HashAlgorithmName.SHA512
                : System.Security.Cryptography.HashAlgorithmName.SHA256;
            byte[] password = System.Text.Encoding.UTF8.GetBytes(PlainText ?? string.Empty);
            using (var derive = new System.Security.Cryptography.Rfc2898DeriveBytes(password, _salt, _iterations, name))
            {
                return ToHex(derive.GetBytes(_keyLength));
            }
        }

        private static string ToHex(byte[] bytes)
        {
            var text = new System.Text.StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                text.Append(b.ToString("x2"));
            return text.ToString();
        }
    }
}
