/*
 * Holds descriptive data about a software package and converts it to and from a "SoftwareInfo" XML
 * element. The XElement constructor reads child elements by name, and Serialize writes those same
 * names back, so a round trip keeps every property except ReleaseDate. Equality compares only
 * DisplayName, ServerName, Description and IconUrl, and the hash uses ServerName, one of those
 * four, so equal objects hash alike.
 */
using Ixtelin.ActionService;
using System;
using System.Xml.Linq;

namespace Ixtelin.Updater {
    public class SoftwareInfo : IIxtelinSerializable {
        public string DisplayName { get; set; }
        public string ServerName { get; set; }
        public long Size { get; set; }
        public string Description { get; set; }
        public string IconUrl { get; set; }
        public string ReleaseDate { get; set; }
        public string EndpointName { get; set; }
        public Version Version { get; set;  }

        /// <summary>
        /// ReleaseDate defaults to today's local date in the current culture's short format. The
        /// XML constructors do not chain here, so for them it stays null.
        /// </summary>
        public SoftwareInfo() {
            this.ReleaseDate = DateTime.Now.ToShortDateString();
        }

        public SoftwareInfo(XDocument doc)
            : this(doc.Element("SoftwareInfo")) {
        }

        public SoftwareInfo(XElement element) {
            this.DisplayName = (string)element.Element("display_name");
            this.ServerName = (string)element.Element("server_name");
            // The explicit long conversion throws if the Size element is missing or is not a valid
            // integer. Likewise, a missing Version element gives null, and new Version then
            // throws.
            this.Size = (long)element.Element("Size");
            this.Description = (string)element.Element("description");
            this.IconUrl = (string)element.Element("icon");
            this.EndpointName = (string)element.Element("EndpointName");
            this.Version = new Version((string)element.Element("Version"));
        }

        /// <summary>
        /// Both DisplaySize and ToString depend on the data written here, and ReleaseDate is not
        /// written.
        /// </summary>
        public XElement Serialize() {
            XElement element = new XElement("SoftwareInfo",
                new XElement("display_name", this.DisplayName),
                new XElement("server_name", this.ServerName),
                new XElement("Size", this.Size),
                new XElement("description", this.Description),
                new XElement("icon", this.IconUrl),
                new XElement("EndpointName", this.EndpointName),
                new XElement("Version", Version.ToString())
                );
            return element;
        }

        public string DisplaySize {
            get {
                const Int64 byteDescriptor = 1024;

                if (this.Size < byteDescriptor)
                    return this.Size.ToString() + " B";

                // The exponent picks the unit. For 1536 the log ratio is about 1.06, so exp is 1,
                // giving "K" and "1.50 KB". For 5,000,000 it is about 2.22, so exp is 2, giving
                // "4.77 MB".
                int exp = (int)(Math.Log(this.Size) / Math.Log(byteDescriptor));
                string descriptor = "KMGTPE"[exp - 1].ToString();
                return String.Format("{0:F2} {1}B", this.Size / Math.Pow(byteDescriptor, exp), descriptor);
            }
        }

        public override string ToString() {
            return String.Format("SoftwareInfo: \"DisplayName\"=\"{0}\", \"ServerName\"=\"{1}\", \"Size\"=\"{2}\", ", this.DisplayName, this.ServerName, this.Size) +
            String.Format("\"Description\"=\"{0}\", \"IconUrl\"=\"{1}\", \"EndpointName\"=\"{2}\", \"Version\"=\"{3}\"", this.Description, this.IconUrl, this.EndpointName, this.Version);
        }

        /// <summary>
        /// A null ServerName hashes to 0.
        /// </summary>
        public override int GetHashCode() {
            return this.ServerName == null ? 0 : this.ServerName.GetHashCode();
        }

        public override bool Equals(Object obj) {
            // If parameter is null return false.
            if (obj == null)
                return false;

            // If parameter cannot be cast to SoftwareInfo return false.
            SoftwareInfo rhs = obj as SoftwareInfo;
            // The cast to Object makes this a reference null check rather than a call to the
            // overloaded == operator, which would recurse back into Equals.
            if ((Object)rhs == null)
                return false;

            if (this.DisplayName != rhs.DisplayName)
                return false;

            if (this.ServerName != rhs.ServerName)
                return false;

            if (this.Description != rhs.Description) 
                return false;

            if (this.IconUrl != rhs.IconUrl)
                return false;

            return true;
        }

        public static bool operator ==(SoftwareInfo lhs, SoftwareInfo rhs) {
            // If both are null, or both are same instance, return true.
            if (System.Object.ReferenceEquals(lhs, rhs))
                return true;

            // If one is null, but not both, return false.
            if (((Object)lhs == null) || ((Object)rhs == null))
                return false;

            // Return true if the fields match:
            return lhs.Equals(rhs);
        }

        public static bool operator !=(SoftwareInfo lhs, SoftwareInfo rhs) {
            return !(lhs == rhs);
        }

        /// <summary>
        /// The object initializer runs the parameterless constructor first and then overwrites
        /// ReleaseDate. All eight properties are copied, and the Version reference is shared with
        /// the original.
        /// </summary>
        public SoftwareInfo Clone() {
            return new SoftwareInfo {
                DisplayName = this.DisplayName,
                Description = this.Description,
                IconUrl = this.IconUrl,
                ReleaseDate = this.ReleaseDate,
                ServerName = this.ServerName,
                Size = this.Size,
                EndpointName = this.EndpointName,
                Version = this.Version,
            };
        }
    }
}
