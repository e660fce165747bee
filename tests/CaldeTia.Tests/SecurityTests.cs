/*
 * Checks that the string Encrypt/Decrypt extensions and their URL variants round-trip with a
 * 19-character token. With the five-character token "short", Encrypt returns the text unchanged.
 */
using Selriza.Windows.Security.Crypt;
using Xunit;

namespace CaldeTia.Tests
{
    public class SecurityTests
    {
        [Fact]
        public void StringEncryptionRoundTripsAndLeavesTextWithShortToken()
        {
            const string token = "0123456789abcdefXYZ";
            var encrypted = "backup password".Encrypt(token);
            Assert.NotEqual("backup password", encrypted);
            Assert.Equal("backup password", encrypted.Decrypt(token));
            Assert.Equal("backup password", "backup password".EncryptForURL(token).DecryptFromURL(token));
            Assert.Equal("backup password", "backup password".Encrypt("short"));
        }
    }
}
