/*
 * Tests the installed-module record that is built from an update module. The tests check that it
 * serializes and reads back with its uninstall details hidden, and that refreshing it from a feed
 * entry reports whether anything changed. They also check how a stored version string and a
 * missing name are handled.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Ixtelin.Updater.Tests
{
    public class InstalledModuleTests
    {
        /// <summary>
        /// Every uninstall field gets a value containing a Program Files path, so searching the
        /// saved XML for that text shows whether any of them was written as plain text.
        /// </summary>
        private static readonly string[] UninstallFields =
        {
            "UninstallFilePath", "UninstallFilePathRegistryKey", "UninstallFilePathRegistryValue", "UninstallParameters",
            "UninstallParametersRegistryKey", "UninstallParametersRegistryValue", "InstallLocationParameter"
        };

        /// <summary>
        /// The localized name and the icon source are passed as escaped XML text inside their
        /// elements. Only displayName varies, so the change test can alter exactly one field.
        /// </summary>
        private static UpdateModule Module(string displayName = "Mouse")
        {
            return new UpdateModule(new XElement("Module",
                new XElement("Name", "Mouse"),
                new XElement("Version", "2.1"),
                new XElement("DisplayName", displayName),
                new XElement("LocalizedDisplayName", "<LocalizedString><LanguageCultureName>de-DE</LanguageCultureName><Value>Maus</Value></LocalizedString>"),
                new XElement("IconSources", "<IconSource><Theme>dark</Theme><Url>http://localhost/dark.png</Url></IconSource>"),
                new XElement("IsOptionalModule", "true"),
                UninstallFields.Select(f => new XElement(f, "C:\\Program Files\\Ixtelin\\Mouse\\" + f + ".value"))));
        }

        [Fact]
        public void SavedRecordReadsBackWithUninstallDetailsEncrypted()
        {
            var record = new InstalledModule("Mouse", new Version(2, 1, 0, 0), Module());
            // A record with no postponed version writes no PostponedVersion element at all.
            Assert.DoesNotContain("PostponedVersion", record.Serialize().ToString());
            record.PostponedVersion = new Version(3, 0, 0, 0);

            var saved = record.Serialize();
            Assert.DoesNotContain("Program Files", saved.ToString());
            var copy = new InstalledModule(saved);

            Assert.Equal(UpdateModuleFeedTests.Values(saved), UpdateModuleFeedTests.Values(copy.Serialize()));
            Assert.Equal(@"C:\Program Files\Ixtelin\Mouse\UninstallParameters.value", copy.UninstallParameters);
            Assert.Equal(new Version(3, 0, 0, 0), copy.PostponedVersion);
            // The feed marks the module optional, so the read-back copy is not mandatory.
            Assert.Equal(false, copy.Mandatory);
            Assert.Equal("Maus", copy.GetLocalizedDisplayName("de-DE"));
            Assert.Equal("http://localhost/dark.png", copy.GetIconSource("dark"));
        }

        [Fact]
        public void UpdateModuleInformationTellsWhetherAnythingChanged()
        {
            var record = new InstalledModule("Mouse", new Version(2, 1, 0, 0), Module());

            // An identical entry returns false, while a changed display name returns true and is
            // copied into the record.
            Assert.False(record.UpdateModuleInformation(Module()));
            Assert.True(record.UpdateModuleInformation(Module("Mouse Pro")));
            Assert.Equal("Mouse Pro", record.DisplayName);
        }

        [Theory]
        [InlineData("2.1", "2.1.0.0")]
        [InlineData("2.1.3.4.5", "2.1.3.4")]
        public void RecordVersionIsPaddedOrCutToFourParts(string stored, string expected)
        {
            var record = new InstalledModule(new XElement("Module", new XElement("Name", "Mouse"), new XElement("Version", stored)));

            Assert.Equal(new Version(expected), record.ModuleVersion);
        }

        [Fact]
        public void RecordWithoutNameThrows()
        {
            Assert.Throws<ArgumentException>(() => new InstalledModule(new XElement("Module", new XElement("Version", "1.0"))));
        }
    }
}
