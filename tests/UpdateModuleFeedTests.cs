/*
 * Tests that an update module reads its fields from a feed Module element, and that its serialized
 * form reads back to the same values. Feed builds a minimal element and appends extra children.
 * Values flattens an element into name=value strings so two serialized forms can be compared. Both
 * helpers are shared with the other test classes.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Ixtelin.Updater.Tests
{
    public class UpdateModuleFeedTests
    {
        /// <summary>
        /// The extra items follow the fixed children. A null among them adds nothing, so callers
        /// can pass optional elements as null.
        /// </summary>
        internal static XElement Feed(params object[] extra)
        {
            return new XElement("Module",
                new XElement("Name", "Mouse Configurator"),
                new XElement("DisplayName", "Mouse"),
                new XElement("Version", "2.1"),
                new XElement("FileName", "mouse.exe"),
                new XElement("FileSize", "2048"),
                new XElement("InstallationPriority", "5"),
                new XElement("IsOptionalModule", "true"),
                extra);
        }

        /// <summary>
        /// Element by element, so that a null written as an empty element equals the "" read back.
        /// </summary>
        internal static string[] Values(XElement serialized)
        {
            // The arrays are compared position by position, so both forms must write their
            // elements in the same order.
            return serialized.Elements().Select(e => e.Name + "=" + e.Value).ToArray();
        }

        [Fact]
        public void ReadsModuleFromFeedElement()
        {
            var module = new UpdateModule(Feed(
                new XElement("ModuleType", "Configurator"),
                new XElement("IxtelinDevice",
                    new XElement("DeviceId", "7"), new XElement("FirmwareMajor", "3"), new XElement("VendorId", "99")),
                new XElement("VID_PID_List", "1234/131077;10/65537")));

            Assert.Equal("Mouse Configurator", module.Name);
            Assert.Equal("Mouse", module.DisplayName);
            Assert.Equal(new Version(2, 1, 0, 0), module.ModuleVersion);
            Assert.Equal(2048, module.FileSize);
            Assert.Equal(5, module.Priority);
            // IsOptionalModule set to true in Feed makes Mandatory false.
            Assert.False(module.Mandatory);
            Assert.Equal(ModuleTypes.Configurator, module.Type);
            Assert.Equal(new uint[] { 7, 3, 99 }, new[] { module.Device.DeviceId, module.Device.FirmwareMajor, module.Device.VendorId });
            // Each list entry is vendor/value. For 131077, which is 2×65536+5, the test expects
            // device 5 with firmware 2, and 65537 gives 1 and 1.
            Assert.Equal(new[] { "5/2/1234", "1/1/10" },
                module.SupportedDevices.Select(d => d.DeviceId + "/" + d.FirmwareMajor + "/" + d.VendorId));
            // Only the file name at the end of FullPath is fixed here.
            Assert.EndsWith("mouse.exe", module.FullPath);
        }

        [Fact]
        public void SerializedModuleReadsBack()
        {
            // Sets nearly every feed field, including the escaped-XML and nested ones, so the
            // round trip covers them.
            var module = new UpdateModule(Feed(
                new XElement("Description", "desc"),
                new XElement("DownloadURL", "http://localhost/mouse.exe"),
                new XElement("InstallerType", "Compressed"),
                new XElement("CompressedType", "rar"),
                new XElement("CompressedExtractPath", "out"),
                new XElement("InstallerRebootExitCode", "Synapse.ini"),
                new XElement("OldVersion", "1.0"),
                new XElement("RebootRequired", "true"),
                new XElement("AdminPrivilegeRequired", "true"),
                new XElement("IsProductPrimaryModule", "true"),
                new XElement("IsRequired", "true"),
                new XElement("ReleaseNotes", "notes"),
                new XElement("Status", "Downloaded"),
                new XElement("ModuleType", "Firmware"),
                new XElement("Visible", "false"),
                new XElement("SynapseRestartRequired", "false"),
                new XElement("SubmoduleRestartRequired", "false"),
                new XElement("UninstallFilePath", "C:\\u.exe"),
                new XElement("LocalizedDisplayName", "<LocalizedString/>"),
                new XElement("ModuleDependencies", new XElement("ModuleDependency", "Core")),
                new XElement("IxtelinDevice",
                    new XElement("DeviceId", "7"), new XElement("FirmwareMajor", "3"), new XElement("VendorId", "99"))));

            var copy = new UpdateModule(module.Serialize());

            Assert.Equal(Values(module.Serialize()), Values(copy.Serialize()));
            Assert.Equal(new uint[] { 7, 3, 99 }, new[] { copy.Device.DeviceId, copy.Device.FirmwareMajor, copy.Device.VendorId });
            Assert.Equal(new Version(1, 0, 0, 0), copy.OldVersion);
            Assert.True(copy.UseSynapseIniForReboot);
            Assert.Equal(CompressionTypes.Rar, copy.CompressionType);
            Assert.Equal(new[] { false, false, false }, new[] { copy.IsVisible, copy.ApplicationRestartRequired, copy.SubmoduleRestartRequired });

            // A module with no device element keeps its VID_PID_List devices through a serialize
            // and read cycle.
            var configurator = new UpdateModule(new UpdateModule(Feed(new XElement("VID_PID_List", "1234/131077;10/65537"))).Serialize());
            Assert.Equal(new[] { "5/2/1234", "1/1/10" },
                configurator.SupportedDevices.Select(d => d.DeviceId + "/" + d.FirmwareMajor + "/" + d.VendorId));
        }
    }
}
