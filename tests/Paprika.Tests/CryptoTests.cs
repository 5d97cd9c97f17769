using Paprika.Utils;
using Xunit;

namespace Paprika.Tests
{
    /// <summary>
    /// The sync token is kept with Crypto (log in, then start again logged in).
    /// </summary>
    public class CryptoTests
    {
        [Fact]
        public void EncryptedTextDecryptsWithTheSamePassphraseOnly()
        {
            var cipher = Crypto.Encrypt("token-123", "user@example.com");

            Assert.NotEqual("token-123", cipher);
            Assert.Equal("token-123", Crypto.Decrypt(cipher, "user@example.com"));
            string other;
            try { other = Crypto.Decrypt(cipher, "other@example.com"); }
            catch (System.Security.Cryptography.CryptographicException) { other = null; }
            Assert.NotEqual("token-123", other);
        }
    }
}
