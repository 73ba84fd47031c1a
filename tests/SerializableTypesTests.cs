/*
 * Tests the small serializable types for reading back what they write. Software and endpoint
 * details are also checked for their equality rules, cloning and size formatting, and the install
 * data for its restart details.
 */
using System;
using System.Xml.Linq;
using Xunit;

namespace Ixtelin.Updater.Tests
{
    public class SerializableTypesTests
    {
        private static SoftwareInfo Software()
        {
            return new SoftwareInfo
            {
                DisplayName = "Mouse", ServerName = "mouse-server", Size = 2048, Description = "desc",
                IconUrl = "http://localhost/mouse.png", EndpointName = "stable", Version = new Version(1, 2, 3, 4)
            };
        }

        [Fact]
        public void SoftwareInfoReadsBackWhatItWrites()
        {
            var info = Software();

            // The copy is read through an XDocument that wraps the serialized element, and its
            // ReleaseDate, which was never set, stays null.
            var copy = new SoftwareInfo(new XDocument(info.Serialize()));

            Assert.Equal(info.ToString(), copy.ToString());
            Assert.Null(copy.ReleaseDate);
        }

        [Theory]
        [InlineData(0, "0 B")]
        [InlineData(1536, "1.50 KB")]
        [InlineData(1048576, "1.00 MB")]
        public void SoftwareInfoDisplaySizePicksTheUnit(long size, string expected)
        {
            // 1536 bytes is 1.5 KB and is shown with two decimals. 1048576 is exactly 1024×1024,
            // so it moves up to MB. Zero stays in bytes with no decimals.
            Assert.Equal(expected, new SoftwareInfo { Size = size }.DisplaySize);
        }

        [Fact]
        public void SoftwareInfoEqualityIgnoresSizeVersionAndEndpoint()
        {
            var info = Software();
            var clone = info.Clone();

            Assert.Equal(info.ToString(), clone.ToString());
            Assert.Equal(info.ReleaseDate, clone.ReleaseDate);
            // Changing Size, Version and EndpointName keeps both equality and the hash code. A
            // different IconUrl breaks equality, and == and != also accept null operands.
            clone.Size = 1;
            clone.Version = new Version(9, 0);
            clone.EndpointName = "beta";
            Assert.True(info == clone);
            Assert.Equal(info.GetHashCode(), clone.GetHashCode());
            clone.IconUrl = "other";
            Assert.True(info != clone);
            Assert.False(info.Equals(null));
            Assert.True((SoftwareInfo)null == null);
        }

        [Fact]
        public void EndpointDetailsReadsBackWhatItWritesAndClones()
        {
            var endpoint = new EndpointDetails("stable", "abc123");

            var copy = new EndpointDetails(new XDocument(endpoint.Serialize()));

            // Both the name and the second value take part in equality, so a change in either one
            // makes the two unequal.
            Assert.True(copy == endpoint);
            Assert.True(endpoint.Clone() == endpoint);
            Assert.Equal(endpoint.GetHashCode(), copy.GetHashCode());
            Assert.True(new EndpointDetails("beta", "abc123") != endpoint);
            Assert.True(new EndpointDetails("stable", "def") != endpoint);
            Assert.False(endpoint == null);
            // A default instance reads back with its Name as an empty string rather than null.
            Assert.Equal("", new EndpointDetails(new EndpointDetails().Serialize()).Name);
        }

        [Theory]
        [InlineData("restart.exe", "/quiet", "InstallAppData: \"ProductName\"=\"Mouse\", \"RestartApp\"=\"RestartAppInfo: \"RestartExe\"=\"restart.exe\", \"RestartArgs\"=\"/quiet\"\"")]
        [InlineData("", "/quiet", "InstallAppData: \"ProductName\"=\"Mouse\", \"RestartApp\"=\"\"")]
        public void InstallAppDataHasRestartDetailsOnlyWithAnExecutable(string exe, string args, string expected)
        {
            // An empty executable gives no RestartApp, and ToString shows RestartApp as an empty
            // quoted value. Otherwise the restart info's own text is nested inside the quotes.
            var data = new InstallAppData("Mouse", exe, args);

            Assert.Equal(expected, data.ToString());
            Assert.Equal(exe != "", data.RestartApp != null);
        }

        [Fact]
        public void RestartAppInfoReadsBackWhatItWrites()
        {
            var copy = new RestartAppInfo(new RestartAppInfo("restart.exe", "/quiet").Serialize());

            Assert.Equal("restart.exe", copy.RestartExe);
            Assert.Equal("/quiet", copy.RestartArgs);
        }
    }
}
