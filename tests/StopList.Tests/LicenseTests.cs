/*
 * Checks that LicenseManager refuses a licence whose signature does not verify. This holds both
 * for the embedded licence and for a license.json placed beside the plug-in assembly, and the
 * expiry date is still read from that file.
 */
using System;
using System.IO;
using Xunit;

namespace StopList.Tests
{
    public class LicenseTests : PluginTestBase
    {
        public LicenseTests()
        {
            // With a UID the licence server is really asked; its port is closed, so it is unavailable.
            SetOrganisationUid("org-1");
        }

        [Fact]
        public void EmbeddedLicenceIsRefusedWhenTheServerIsUnreachable()
        {
            Assert.False(LicenseManager.IsLicenseValid(out var message));
            Assert.Equal("Неверная подпись лицензии", message);
        }

        [Fact]
        public void LicenceFileWithAWrongSignatureIsRefused()
        {
            // The file goes beside the plug-in assembly and is deleted in finally, so no other
            // test finds it there.
            var path = Path.Combine(Path.GetDirectoryName(typeof(LicenseManager).Assembly.Location), "license.json");
            // The expiry date is far in the future, so only the signature can cause the refusal.
            File.WriteAllText(path, "{\"ExpirationDate\":\"2099-01-01T00:00:00\",\"Signature\":\"" + new string('0', 64) + "\"}");
            try
            {
                Assert.False(LicenseManager.IsLicenseValid(out var message));
                Assert.Equal("Неверная подпись лицензии", message);
                Assert.Equal(new DateTime(2099, 1, 1), LicenseManager.GetExpirationDate());
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
