/*
 * Checks that SettingsManager values and the admin password survive a Save and Load of the
 * settings.json that TestBase removes before each test. Port and update URL persist, and the bind
 * address and token are kept. The password still verifies after reloading, yet its plain text
 * never appears in the file.
 */
using System.IO;
using BootTask.Server.Core;
using Xunit;

namespace BootServer.Tests
{
    public class SettingsTests : TestBase
    {
        [Fact]
        public void SavedValues_ComeBackAfterLoad_TokenKept()
        {
            var token = SettingsManager.Token;
            Assert.False(string.IsNullOrEmpty(token));
            // With no update URL set, the effective URL falls back to the default.
            Assert.Equal(SettingsManager.DefaultUpdateUrl, SettingsManager.EffectiveUpdateUrl);
            SettingsManager.Port = 9123;
            SettingsManager.UpdateUrl = "http://127.0.0.1:1/latest.json";
            SettingsManager.Save();
            SettingsManager.Load();
            Assert.Equal(9123, SettingsManager.Port);
            // BindIP was set by TestBase before Save, so Load restores it.
            Assert.Equal("127.0.0.1", SettingsManager.BindIP);
            Assert.Equal("http://127.0.0.1:1/latest.json", SettingsManager.EffectiveUpdateUrl);
            Assert.Equal(token, SettingsManager.Token);
        }

        [Fact]
        public void Password_SetVerifyClear_SurvivesRestartAsHashOnly()
        {
            Assert.False(PasswordManager.HasPassword());
            PasswordManager.SetPassword("secret-4321");
            // Reloading stands in for a restart; verification must work from the stored form.
            SettingsManager.Load();
            Assert.True(PasswordManager.HasPassword());
            Assert.True(PasswordManager.VerifyPassword("secret-4321"));
            Assert.False(PasswordManager.VerifyPassword("secret-4322"));
            Assert.DoesNotContain("secret-4321", File.ReadAllText(Path.Combine(BaseDir, "settings.json")));

            // Clearing must persist too, so after reloading the old password no longer verifies.
            PasswordManager.ClearPassword();
            SettingsManager.Load();
            Assert.False(PasswordManager.HasPassword());
            Assert.False(PasswordManager.VerifyPassword("secret-4321"));
        }
    }
}
