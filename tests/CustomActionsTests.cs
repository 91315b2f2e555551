/*
 * Checks two helpers of the custom actions without an installer host. EncodeDBPasswordForWebConfig
 * must XML-escape the password property in place, leave a missing one unset, and return Success
 * both times. CryptoService must give back the original text when the same key decrypts it, while
 * another key must yield different ciphertext.
 */
using System.Collections.Generic;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace TestCustomInstallerAction
{
    public class CustomActionsTests
    {
        [Fact]
        public void EncodeDBPasswordForWebConfigEscapesThePasswordForXml()
        {
            // Each of the five characters <, >, &, ' and " must become its XML entity, and the
            // letters between them must stay in place.
            var session = new Session(new Dictionary<string, string> { ["WEBCONFIG_DATABASE_PASSWORD"] = "a<b>c&d'e\"f" });

            Assert.Equal(ActionResult.Success, CustomActions.EncodeDBPasswordForWebConfig(session));
            Assert.Equal("a&lt;b&gt;c&amp;d&apos;e&quot;f", session["WEBCONFIG_DATABASE_PASSWORD"]);
        }

        [Fact]
        public void EncodeDBPasswordForWebConfigLeavesAnUnsetPasswordUnset()
        {
            var session = new Session(new Dictionary<string, string>());

            Assert.Equal(ActionResult.Success, CustomActions.EncodeDBPasswordForWebConfig(session));
            Assert.Null(session["WEBCONFIG_DATABASE_PASSWORD"]);
        }

        [Fact]
        public void CryptoServiceDecryptGivesBackWhatEncryptMadeWithTheSameKey()
        {
            // The accented letters and the check mark test that characters outside ASCII survive
            // the round trip.
            var encrypted = CryptoService.Encrypt("Grüße, Åsa ✓", "first key");

            Assert.Equal("Grüße, Åsa ✓", CryptoService.Decrypt(encrypted, "first key"));
            Assert.NotEqual(encrypted, CryptoService.Encrypt("Grüße, Åsa ✓", "second key"));
        }
    }
}
