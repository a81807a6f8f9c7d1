/*
 * Tests LoadSettings only through the lines it logs. A missing settings file is replaced by a copy
 * of the shipped sample. Values in an XML file are read leniently, and the password is masked. A
 * file that is not XML makes the call return false and fall back to defaults.
 */
using System.IO;
using Xunit;

namespace Telranor
{
    public class SettingsTests : UpdateManagerTest
    {
        [Fact]
        public void LoadSettingsCopiesTheShippedSampleWhenNoSettingsFileExists()
        {
            string settingsPath     = Path.Combine( Dir, "Telranor.UpdateManager.config" );
            // Deleting the file first forces the missing-file path. File.Delete does not throw
            // when the file is already absent.
            File.Delete( settingsPath );

            Assert.True( _manager.LoadSettings() );

            Assert.True( File.Exists( settingsPath ) );
            // Each tab-prefixed line is one entry of the settings report.
            Assert.Contains( "Success loading update settings from: " + settingsPath, Log );
            Assert.Contains( "\tConfig Version: 1", Log );
            Assert.Contains( "\tEnable updates: YES", Log );
            Assert.Contains( "\tUse proxy: NO", Log );
        }

        [Fact]
        public void LoadSettingsReadsEveryBooleanFormMasksThePasswordAndKeepsDefaultsForBadNumbers()
        {
            // The booleans are written as no, YES, true and 1, and the asserts below show that
            // only "no" reads as false. max_random_delay holds text that is not a number.
            string path     = WriteFile( "<settings><enable_updates>no</enable_updates><service_mode>YES</service_mode>"
                                       + "<enable_wyupdate_log>true</enable_wyupdate_log><use_proxy>1</use_proxy>"
                                       + "<max_random_delay>soon</max_random_delay><proxy_pass>s3cret</proxy_pass></settings>" );

            Assert.True( _manager.LoadSettings( path ) );

            Assert.Contains( "\tEnable updates: NO", Log );
            Assert.Contains( "\tService mode: YES", Log );
            Assert.Contains( "\tEnable wyupdate log: YES", Log );
            Assert.Contains( "\tUse proxy: YES", Log );
            // "soon" cannot be parsed, so the delay keeps its default of 60 minutes.
            Assert.Contains( "\tMax random minute delay: 60", Log );
            Assert.Contains( "\tProxy pass: ****", Log );
            // The password appears only as four asterisks, and no log message contains it.
            Assert.DoesNotContain( Log, message => message.Contains( "s3cret" ) );
        }

        [Fact]
        public void LoadSettingsFromAFileThatIsNotXmlUsesTheDefaults()
        {
            // The file is plain text, so LoadSettings returns false but still logs the defaults it
            // falls back to.
            Assert.False( _manager.LoadSettings( WriteFile( "update_time = 10:00" ) ) );

            Assert.Contains( "Using default settings.", Log );
            // Config Version 0 marks the defaults, unlike version 1 from the shipped sample.
            Assert.Contains( "\tConfig Version: 0", Log );
        }
    }
}
