/*
 * Tests the rules an update module applies while reading its feed. These cover compression, the
 * reboot exit code, defaults, type overrides by name, dependencies, bounds on the download path,
 * size display, and identity by name and version.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace Ixtelin.Updater.Tests
{
    public class UpdateModuleRulesTests
    {
        /// <summary>
        /// InstallerType is matched without regard to case. A compressed installer that is not rar
        /// counts as zip, including 7z and a missing CompressedType.
        /// </summary>
        [Theory]
        [InlineData("compressed", "rar", true, CompressionTypes.Rar)]
        [InlineData("Compressed", "zip", true, CompressionTypes.Zip)]
        [InlineData("Compressed", "7z", true, CompressionTypes.Zip)]
        [InlineData("Compressed", null, true, CompressionTypes.Zip)]
        [InlineData("Executable", "rar", false, CompressionTypes.None)]
        public void InstallerTypeDecidesCompression(string installerType, string compressedType, bool compressed, CompressionTypes type)
        {
            var module = new UpdateModule(UpdateModuleFeedTests.Feed(
                new XElement("InstallerType", installerType),
                new XElement("CompressedLaunchApp", "setup.exe"),
                compressedType == null ? null : new XElement("CompressedType", compressedType)));

            Assert.Equal(compressed, module.IsCompressed);
            Assert.Equal(type, module.CompressionType);
            Assert.Equal(compressed ? "setup.exe" : null, module.CompressedLaunchApp);
            // A compressed module gets its launch app and an empty ExtractPath. Otherwise both
            // stay null, even when the feed names a launch app.
            Assert.Equal(compressed ? "" : null, module.ExtractPath);
        }

        /// <summary>
        /// A 0x prefix is read as hex, plain digits as decimal, and other text as 0. The ini marker
        /// and a missing element both give 0xB007, but only the marker sets the ini flag.
        /// </summary>
        [Theory]
        [InlineData("0xB00A", 0xB00A, false)]
        [InlineData("1641", 1641, false)]
        [InlineData("reboot", 0, false)]
        [InlineData("Synapse.ini", 0xB007, true)]
        [InlineData(null, 0xB007, false)]
        public void RebootExitCodeIsHexDecimalOrIniMarker(string exitCode, int expected, bool useIni)
        {
            var module = new UpdateModule(UpdateModuleFeedTests.Feed(
                exitCode == null ? null : new XElement("InstallerRebootExitCode", exitCode)));

            Assert.Equal(expected, module.RebootExitCode);
            Assert.Equal(useIni, module.UseSynapseIniForReboot);
        }

        [Fact]
        public void FeedDefaultsApplyToMissingOrBadValues()
        {
            var module = new UpdateModule(new XElement("Module",
                new XElement("Name", "Tool"), new XElement("InstallationPriority", "soon")));

            Assert.Equal(32767, module.Priority);
            Assert.True(module.Mandatory);
            Assert.Equal(new Version(0, 0, 0, 0), module.ModuleVersion);
            Assert.Equal(ModuleTypes.Configurator, module.Type);
            Assert.Equal("/S", module.Arguments);
        }

        /// <summary>
        /// The first name turns the feed's Installer type into Configurator before devices and
        /// arguments are set. That module keeps one VID_PID_List device and gets "/S", while the
        /// other gets none and null.
        /// </summary>
        [Theory]
        [InlineData("Ixtelin Lancehead Driver", ModuleTypes.Configurator, "/S", 1)]
        [InlineData("Mouse Driver", ModuleTypes.Installer, null, 0)]
        public void ModuleNameOverridesTypeBeforeDevicesAndArguments(string name, ModuleTypes type, string arguments, int devices)
        {
            var module = new UpdateModule(new XElement("Module",
                new XElement("Name", name),
                new XElement("ModuleType", "Installer"),
                new XElement("VID_PID_List", "1234/131077")));

            Assert.Equal(type, module.Type);
            Assert.Equal(arguments, module.Arguments);
            Assert.Equal(devices, module.SupportedDevices.Count);
        }

        [Fact]
        public void DependenciesAreRead()
        {
            var module = new UpdateModule(UpdateModuleFeedTests.Feed(new XElement("ModuleDependencies",
                new XElement("ModuleDependency", "Core"), new XElement("ModuleDependency", "Drivers"), new XElement("ModuleDependency", "Core"))));

            // A repeated dependency is kept once, in first-seen order.
            Assert.Equal(new[] { "Core", "Drivers" }, module.Dependencies);
        }

        [Fact]
        public void SetDownloadPathPutsTheFileInTheFolder()
        {
            var module = new UpdateModule(UpdateModuleFeedTests.Feed());
            string folder = Path.Combine(Path.GetTempPath(), "Downloads");

            // SetDownloadPath puts FileName under the new folder.
            module.SetDownloadPath(folder);

            Assert.Equal(Path.Combine(folder, "mouse.exe"), module.FullPath);
        }

        [Theory]
        [InlineData("../mouse.exe")]
        [InlineData("../Downloads2/mouse.exe")]
        [InlineData("/tmp/mouse.exe")]
        public void FileNameOutsideTheDownloadFolderThrows(string fileName)
        {
            // A FileName that climbs out of the download folder, reaches a sibling folder sharing
            // its prefix, or is rooted throws when the feed is read.
            Assert.Throws<InvalidDataException>(() => new UpdateModule(new XElement("Module",
                new XElement("Name", "Mouse"), new XElement("FileName", fileName.Replace('/', Path.DirectorySeparatorChar)))));
        }

        /// <summary>
        /// Each unit is 1024 of the one below, so 5000000 bytes is about 4.77 MB and 1023 bytes
        /// stays in bytes.
        /// </summary>
        [Theory]
        [InlineData(1023, "1023 B")]
        [InlineData(1536, "1.50 KB")]
        [InlineData(5000000, "4.77 MB")]
        [InlineData(1073741824, "1.00 GB")]
        public void DisplaySizePicksTheUnit(long size, string expected)
        {
            Assert.Equal(expected, new UpdateModule(new XElement("Module", new XElement("Name", "Mouse"), new XElement("FileSize", size))).DisplaySize);
        }

        [Fact]
        public void NameAndVersionDecideIdentity()
        {
            var module = new UpdateModule(UpdateModuleFeedTests.Feed());
            var same = new UpdateModule(UpdateModuleFeedTests.Feed(new XElement("Description", "other")));
            var newer = new UpdateModule(new XElement("Module", new XElement("Name", "Mouse Configurator"), new XElement("Version", "2.2")));

            // Only Name and ModuleVersion decide equality: another Description still matches, a
            // higher version does not, and a string never does.
            Assert.True(module.Equals(same));
            Assert.True(module == same);
            Assert.Equal(module.GetHashCode(), same.GetHashCode());
            Assert.False(module == newer);
            Assert.True(module != newer);
            Assert.False(module == null);
            Assert.True((UpdateModule)null == null);
            Assert.False(module.Equals("Mouse Configurator"));
        }
    }
}
