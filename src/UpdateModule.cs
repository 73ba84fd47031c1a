using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;

using Ixtelin.ActionService;
using System.Xml.Serialization;

namespace Ixtelin.Updater
{
    /// <summary>
    /// This class represents a single module of an update.
    /// An update is a collection of modules.
    /// </summary>
    public class UpdateModule : IIxtelinSerializable
    {
        /// <summary>
        /// Property initializers still apply: Mandatory is true, Type is Configurator,
        /// RebootExitCode is 0xB007 and Arguments is empty. FullPath and Name stay null.
        /// </summary>
        public UpdateModule()
        {
        }

        /// <summary>
        /// Builds the module from one feed element. Every descendant is renamed in place, so the
        /// caller's XElement is altered too. Requires a Name element. Throws if Version or
        /// OldVersion is not a valid version, if SupressReleaseNotes is not a boolean, if a
        /// VID_PID_List entry is malformed, or if FileName resolves outside the download folder.
        /// </summary>
        public UpdateModule(XElement workItemElement)
        {
            // Ignore the type and just use the local name for comparisons.
            foreach (var xe in workItemElement.Descendants())
            {
                // The lookups below use bare names, so stripping namespaces lets feeds with or
                // without a namespace match. The root's own name is never read, so only
                // descendants are renamed.
                xe.Name = xe.Name.LocalName;
            }

            AdminRequired = GetAsBool(workItemElement.Element("AdminPrivilegeRequired"), false);
            // Descendants, not Element: these flags are found at any depth and the first in
            // document order is used. A missing SynapseRestartRequired means a restart is
            // required.
            ApplicationRestartRequired = GetAsBool(workItemElement.Descendants("SynapseRestartRequired").FirstOrDefault(), true);
            Arguments = (string)workItemElement.Element("InstallerArguments");
            InstallLocationParameter = (string)workItemElement.Element("InstallLocationParameter");
            Checksum = (string)workItemElement.Element("Checksum");
            Description = (string)workItemElement.Element("Description");
            DisplayName = (string)workItemElement.Element("DisplayName");
            DownloadUrl = (string)workItemElement.Element("DownloadURL");
            // A missing FileName gets a random GUID so that FullPath always ends in a file name.
            // The GUID differs on every load.
            FileName = (string)workItemElement.Element("FileName") ?? Guid.NewGuid().ToString();
            FileSize = GetAsLong(workItemElement.Element("FileSize"), 0);
            IsMainModule = GetAsBool(workItemElement.Element("IsProductPrimaryModule"), false);
            IsVisible = GetAsBool(workItemElement.Descendants("Visible").FirstOrDefault(), true);
            m_localizedDescriptions = (string)workItemElement.Element("LocalizedDescription");
            m_localizedReleaseNotes = (string)workItemElement.Element("LocalizedReleaseNotes");
            // The feed carries the inverse flag. A module with no IsOptionalModule element is
            // mandatory.
            bool optional = GetAsBool(workItemElement.Descendants("IsOptionalModule").FirstOrDefault(), false);
            Mandatory = !optional;
            ModuleVersion = GetAsVersion(workItemElement.Element("Version"), new Version(0, 0, 0, 0));
            Name = (string)workItemElement.Element("Name");
            // Unlike Version, a missing OldVersion stays null. Serialize writes null as an empty
            // element, which reads back as null.
            OldVersion = GetAsVersion(workItemElement.Element("OldVersion"), null);
            // 32767 is the fallback for a missing or non-numeric priority, so such modules sort
            // after any module with a smaller number.
            Priority = GetAsLong(workItemElement.Element("InstallationPriority"), 32767);
            // The empty-string fallback is needed because the normalization below calls Replace on
            // this value.
            ReleaseNotes = (string)workItemElement.Element("ReleaseNotes") ?? String.Empty;
            RestartRequired = GetAsBool(workItemElement.Element("RebootRequired"), false);
            Status = GetAsEnum(workItemElement.Descendants("Status").FirstOrDefault(), UpdateStatus.Available);
            SubmoduleRestartRequired = GetAsBool(workItemElement.Descendants("SubmoduleRestartRequired").FirstOrDefault(), true);
            Type = GetAsEnum(workItemElement.Descendants("ModuleType").FirstOrDefault(), ModuleTypes.Configurator);
            IconUrl = (string)workItemElement.Element("IconUrl");
            MarketingUrl = (string)workItemElement.Element("MarketingUrl");

            UninstallFilePath = (string)workItemElement.Element("UninstallFilePath");
            UninstallFilePathRegistryKey = (string)workItemElement.Element("UninstallFilePathRegistryKey");
            UninstallFilePathRegistryValue = (string)workItemElement.Element("UninstallFilePathRegistryValue");
            UninstallParameters = (string)workItemElement.Element("UninstallParameters");
            UninstallParametersRegistryKey = (string)workItemElement.Element("UninstallParametersRegistryKey");
            UninstallParametersRegistryValue = (string)workItemElement.Element("UninstallParametersRegistryValue");
            IsRequired = GetAsBool(workItemElement.Element("IsRequired"), false);
            m_localizedPreCondition = (string)workItemElement.Element("LocalizedPreCondition");
            m_localizedDisplayName = (string)workItemElement.Element("LocalizedDisplayName");
            m_localizedAdditionalDescription = (string)workItemElement.Element("LocalizedAdditionalDescription");
            m_additionalMarketingMaterial = (string)workItemElement.Element("AdditionalMarketingMaterial");
            AdditionalDescription = (string)workItemElement.Element("AdditionalDescription");
            IconSources = (string)workItemElement.Element("IconSources");
            
            // The explicit XElement-to-bool cast is stricter than GetAsBool. It also accepts "1"
            // and "0", and it throws on other text instead of yielding false.
            if (workItemElement.Element("SupressReleaseNotes") != null)
            {
                SupressReleaseNotes = (bool)workItemElement.Element("SupressReleaseNotes");
            }

            XElement deviceInfo = workItemElement.Element("IxtelinDevice");
            if (deviceInfo != null)
            {
                Device = new IxtelinDevice(deviceInfo);
            }

            PopulateCompressionDetails(workItemElement);
            PopulateRebootExitCode(workItemElement);
            PopulateDependencies(workItemElement.Element("ModuleDependencies"));
            
            // Overrides whatever ModuleType the feed gave. It has to come before the
            // supported-device parsing and the default arguments, because both depend on Type.
            if (Name.Contains("Ixtelin Lancehead") )
            {
                Type = ModuleTypes.Configurator;
            }
            // Must follow the Type override above, because PopulateSupportedDevices ignores the
            // list unless Type is Configurator.
            PopulateSupportedDevices((string)workItemElement.Element("VID_PID_List"));

            // Runs after the Type override so that an overridden module also gets "/S". Null and
            // empty arguments both get the default.
            if (Type == ModuleTypes.Configurator && String.IsNullOrEmpty(Arguments))
            {
                Arguments = "/S";
            }
            // Order matters: CRLF and lone CR are first reduced to LF, then every LF becomes
            // Environment.NewLine. Example: "a\r\nb\rc" becomes "a\nb\nc", then "a\r\nb\r\nc" on
            // Windows. Replacing LF first would turn CRLF into CR CRLF. Tabs become one space.
            ReleaseNotes = ReleaseNotes.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", Environment.NewLine).Replace("\t", " ");

            string downloadPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Ixtelin",
                "Ixtelin Central",
                "Update",
                "Downloads");

            // Every module gets a FullPath under CommonApplicationData\Ixtelin\Ixtelin
            // Central\Update\Downloads. The check in SetDownloadPath runs against this folder.
            SetDownloadPath(downloadPath);
        }

        #region Properties

        /// <summary>
        /// Determine if update install program requires admin permission
        /// </summary>
        public bool AdminRequired { get; internal set; }

        /// <summary>
        /// The description of the update
        /// </summary>
        public string Description { get; internal set; }

        /// <summary>
        /// The description of the update
        /// </summary>
        public string AdditionalDescription { get; internal set; }

        /// <summary>
        /// A friendlier name for the module.
        /// </summary>
        public string DisplayName { get; internal set; }

        /// <summary>
        /// The url to download the update from.
        /// </summary>
        public string DownloadUrl { get; internal set; }

        /// <summary>
        /// List of things that are fixed, etc.
        /// </summary>
        public string ReleaseNotes { get; internal set; }

        /// <summary>
        /// The size of the update file.
        /// </summary>
        public long FileSize { get; internal set; }

        /// <summary>
        /// The ordering number of this module in the installation list. A high
        /// number means it is installed later than a module with a lower number.
        /// </summary>
        public long Priority { get; internal set; }

        /// <summary>
        /// The name of the software this updates. This property is intentionally
        /// under-described because this name should be used to uniquely identity a
        /// module.
        /// </summary>
        public string Name { get; internal set; }
        
        /// <summary>
        /// The last available version for the update.
        /// </summary>
        public Version ModuleVersion { get; internal set; }

        /// <summary>
        /// The version of what is currently installed.
        /// </summary> 
        public Version OldVersion { get; set; }
        
        /// <summary>
        /// The url to the marketing icon.
        /// </summary>
        [Obsolete("Use GetIconSource method")]
        public string IconUrl { get; internal set; }

        /// <summary>
        /// All the icon sources - deserialize into this object.
        /// </summary>
        public string IconSources { get; internal set; }

        /// <summary>
        /// The url to the marketing page.
        /// </summary>
        public string MarketingUrl { get; internal set; }

        /// <summary>
        /// The path to a file used to uninstall the old software.
        /// </summary>
        public string UninstallFilePath { get; internal set; }

        /// <summary>
        /// The registry key to the path for the uninstall file.
        /// </summary>
        public string UninstallFilePathRegistryKey { get; internal set; }

        /// <summary>
        /// The registry named value to the path for the uninstall file.
        /// </summary>
        public string UninstallFilePathRegistryValue { get; internal set; }

        /// <summary>
        /// The parameters for the uninstall file.
        /// </summary>
        public string UninstallParameters { get; internal set; }

        /// <summary>
        /// The registry key to the uninstall file parameter.
        /// </summary>
        public string UninstallParametersRegistryKey { get; internal set; }

        /// <summary>
        /// The registry named value to the uninstall file parameter.
        /// </summary>
        public string UninstallParametersRegistryValue { get; internal set; }

        /// <summary>
        /// Does the updated software indicate that a system restart
        /// is required?
        /// </summary>
        public bool RestartRequired { get; internal set; }

        /// <summary>
        /// The name of the downloaded update file.
        /// </summary>
        public string FileName { get; internal set; }

        /// <summary>
        /// Arguments to be used when an installer is launched for this module.
        /// </summary>
        public string Arguments { get; internal set; } = string.Empty;

        /// <summary>
        /// Parameter used when an installer is launched for this module.
        /// </summary>
        public string InstallLocationParameter { get; internal set; }

        /// <summary>
        /// The installer exit code that denotes to prompt for an reboot.
        /// </summary>
        public int RebootExitCode { get; internal set; } = 0xB007;

        /// <summary>
        /// Some modules require an reboot of the synapse process or app itself (XML managers)
        /// This will take the Synapse.ini file and read the reboot_clients flag to determine
        /// if it is time to reboot.
        /// 
        /// If this value is true RebootExitCode will be ignored.
        /// </summary>
        public bool UseSynapseIniForReboot { get; internal set; }

        /// <summary>
        /// Is this a compressed update module?
        /// </summary>
        public bool IsCompressed { get; internal set; }

        /// <summary>
        /// The compression type to use for extracting the file.
        /// </summary>
        public CompressionTypes CompressionType { get; internal set; }

        /// <summary>
        /// The path to extract the contents of the update into.
        /// </summary>
        public string ExtractPath { get; internal set; }
        
        /// <summary>
        /// The full path to the download location.
        /// </summary>
        public string FullPath { get; internal set; }

        /// <summary>
        /// The type of this module. 
        /// </summary>
        public ModuleTypes Type { get; internal set; } = ModuleTypes.Configurator;

        /// <summary>
        /// Is this module visible.
        /// </summary>
        public bool IsVisible { get; internal set; }

        /// <summary>
        /// Status of the module update.
        /// </summary>
        public UpdateStatus Status { get; set; } = UpdateStatus.Available;
        
        /// <summary>
        /// Should this module trigger a synapse reload.
        /// </summary>
        public bool ApplicationRestartRequired { get; internal set; }
        
        /// <summary>
        /// Indicates if any applications (other than Ixtelin Synapse) need to be restarted.
        /// </summary>
        public bool SubmoduleRestartRequired { get; internal set; }

        /// <summary>
        /// Path to icons folder.
        /// </summary>
        [XmlIgnore]
        public string IconsFolderPath
        {
            get
            {
                // A sibling of the Update\Downloads folder used by the constructor. The path is
                // computed on every read.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), 
                                    "Ixtelin", "Ixtelin Central", "Icons");
            }
        }

        /// <summary>
        /// Is this a mandatory module for the upgrade.  True/yes by default.
        /// </summary>
        public bool Mandatory { get; internal set; } = true;
 
        /// <summary>
        /// Dependencies that are required for this update to complete.
        /// </summary>
        public HashSet<string> Dependencies { get; private set; } = new HashSet<string>();

        /// <summary>
        /// Devices supported by this module.
        /// </summary>
        public List<IxtelinDevice> SupportedDevices { get; set; } = new List<IxtelinDevice>();

        /// <summary>
        /// Sets the download path for the update, combined with the file name.
        /// </summary>
        /// <param name="newPath"></param>
        public void SetDownloadPath(string newPath)
        {
            string fullPath = Path.Combine(newPath, FileName);

            string basePath = Path.GetFullPath(string.IsNullOrEmpty(newPath) ? "." : newPath);
            // The trailing separator keeps a sibling folder that only shares the prefix, such as
            // "Downloads2", from passing the StartsWith test.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            // GetFullPath collapses ".." segments before the prefix test, so a FileName of
            // "..\x.exe" resolves into the Update folder and throws here. A rooted FileName makes
            // Path.Combine return it unchanged, and it fails the same test unless it lies inside
            // the folder. Because the constructor calls this, such a name aborts construction.
            if (!Path.GetFullPath(fullPath).StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("File name '" + FileName + "' resolves outside the download folder.");
            }

            // FullPath keeps the combined path as built, not the normalized form used for the
            // check.
            FullPath = fullPath;
        }

        /// <summary>
        /// Sets the path to extract the file to.
        /// </summary>
        /// <param name="sExtractPath"></param>
        public void SetExtractPath(string sExtractPath)
        {
            ExtractPath = sExtractPath;
        }

        /// <summary>
        /// A formatted string that contains the FileSize of this module.
        /// </summary>
        public string DisplaySize
        {
            get
            {
                long binaryLimit = 1024;

                // Sizes under 1024, including zero and negative values, are shown as plain bytes.
                // This also keeps Math.Log away from zero.
                if (FileSize < binaryLimit)
                {
                    return FileSize + " B";
                }

                // The integer part of the log base 1024 picks the unit. Example: 1536 bytes gives
                // index 1, "K" and "1.50 KB". 5000000 bytes gives index 2 and "4.77 MB".
                int index = (int)(Math.Log(FileSize) / Math.Log(binaryLimit));
                string unit = "KMGTPE"[index - 1] + "";
                return string.Format("{0:F2} {1}B", FileSize / Math.Pow(binaryLimit, index), unit);
            }
        }

        /// <summary>
        /// Gets the localized description based on the current culture.
        /// </summary>
        public string LocalizedDescription
        {
            get
            {
                // CurrentUICulture.Name is e.g. "de-DE". The invariant culture's empty name is
                // treated as English by the lookup helpers.
                return GetDescription(Thread.CurrentThread.CurrentUICulture.Name);
            }
        }

        /// <summary>
        /// Gets the localized description based on the current culture.
        /// </summary>
        public string LocalizedAdditionalDescription
        {
            get
            {
                return GetAdditionalDescription(Thread.CurrentThread.CurrentUICulture.Name);
            }
        }

        /// <summary>
        /// Gets the localized release notes based on the current culture.
        /// </summary>
        public string LocalizedReleaseNotes
        {
            get
            {
                return GetReleaseNotes(Thread.CurrentThread.CurrentUICulture.Name);
            }
        }

        /// <summary>
        /// Gets the main module indicator for the update.
        /// </summary>
        public bool IsMainModule { get; set; }

        /// <summary>
        /// Indicates whether this upgrade is mandatory to proceed or not
        /// </summary>
        public bool IsRequired { get; set; }

        /// <summary>
        /// Gets the localized precondition based on the current culture.
        /// </summary>
        public string LocalizedPreCondition
        {
            get
            {
                return this.GetPreCondition(Thread.CurrentThread.CurrentUICulture.Name);
            }
        }

        /// <summary>
        /// The device this module was to be uploaded to.
        /// </summary>
        public IxtelinDevice Device { get; set; }

        /// <summary>
        /// Should the release notes be displayed?
        /// </summary>
        public bool SupressReleaseNotes { get; set; }

        /// <summary>
        /// Represents an sha1-hashed file checksum
        /// </summary>
        internal string Checksum { get; set; }

        /// <summary>
        /// The app that will launch the currently downloaded and decompressed files.
        /// </summary>
        public string CompressedLaunchApp { get; internal set; }

        /// <summary>
        /// The arguments to pass into the app that will launch the currently downloaded and decompressed files.
        /// </summary>
        public string CompressedLaunchAppArguments { get; internal set; }
        #endregion Properties

        #region Localized values
        /// <summary>
        /// The localized descriptions.
        /// </summary>
        internal string m_localizedDescriptions { get; set; }

        /// <summary>
        /// The localized additional descriptions.
        /// </summary>
        internal string m_localizedAdditionalDescription { get; set; }

        /// <summary>
        /// The localized notes.
        /// </summary>
        internal string m_localizedReleaseNotes { get; set; }
        #endregion

        #region Properties/fields used to serialize/deserialize into workItemElement
        /// <summary>
        /// The localized precondition.
        /// </summary>
        internal string m_localizedPreCondition { get; set; }

        /// <summary>
        /// The localized display name;
        /// </summary>
        internal string m_localizedDisplayName { get; set; }

        /// <summary>
        /// The localized additional marketing material.
        /// </summary>
        internal string m_additionalMarketingMaterial { get; set; }
        #endregion

        internal List<string> m_iconCache { get; set; }

        #region Serialization

        private long GetAsLong(XElement element, long defaultVal)
        {
            long val = defaultVal;

            if (element != null)
            {
                // Non-numeric text falls back to the default rather than throwing.
                if (!long.TryParse((string)element, out val))
                {
                    val = defaultVal;
                }
            }

            return val;
        }

        private Version GetAsVersion(XElement element, Version defaultValue)
        {
            Version version = defaultValue;

            if (element != null)
            {
                var text = (string)element;

                if (!string.IsNullOrWhiteSpace(text))
                {
                    while (text.Count(x => x == '.') < 3)
                    {
                        text += ".0";
                    }

                    version = new Version(text);
                }
            }

            return version;
        }

        private bool GetAsBool(XElement element, bool defaultValue)
        {
            bool val = defaultValue;

            if (element != null)
            {
                // Only "true" in any case counts. "1", "yes" or an empty element read as false,
                // not as the default. The default applies only when the element is absent.
                return ((string)element).Equals("true", StringComparison.OrdinalIgnoreCase);
            }

            return val;
        }

        private T GetAsEnum<T>(XElement element, T defaultValue) where T : struct
        {
            T val = defaultValue;

            if (element != null)
            {
                // Matching ignores case. The default applies when the element is absent or its
                // text is not a member.
                if (!Enum.TryParse(element.Value, true, out val))
                {
                    val = defaultValue;
                }
            }

            return val;
        }

        private void PopulateDependencies(XElement dependenciesElement)
        {
            if (dependenciesElement == null)
            {
                return;
            }

            foreach (XElement dependency in dependenciesElement.Descendants("ModuleDependency"))
            {
                Dependencies.Add((string)dependency);
            }
        }

        private void PopulateSupportedDevices(string vidPidElement)
        {
            if (String.IsNullOrEmpty(vidPidElement))
            {
                return;
            }

            // The list is only read for Configurator modules. Other types keep an empty
            // SupportedDevices.
            if (Type != ModuleTypes.Configurator)
            {
                return;
            }

            // Entries are separated by ';' and each is "vendor/device" in decimal. uint.Parse
            // throws on an empty or non-numeric part, so a trailing ';' or a malformed entry
            // aborts construction.
            string[] vidPidList = vidPidElement.Split(';');
            foreach (var vidPid in vidPidList)
            {
                string[] ids = vidPid.Split('/');

                uint vid = uint.Parse(ids[0]);
                uint devid = uint.Parse(ids[1]);

                // The second number packs two fields. The upper 16 bits give the firmware major,
                // and the byte cast keeps only bits 16-23. The lower 16 bits give the device id.
                // Example: "1234/131077" yields device 5, firmware major 2, vendor 1234.
                byte firmwareMajor = (byte)(devid >> 16);
                IxtelinDevice device = new IxtelinDevice(devid & 0xFFFF, firmwareMajor, vid);
                SupportedDevices.Add(device);
            }
        }

        /// <summary>
        /// Serializes the update module to an XML element.
        /// </summary>
        /// <returns>Serialized update module.</returns>
        public XElement Serialize()
        {
            // Booleans written as bool content come out as lowercase "true" or "false", which
            // GetAsBool reads back. IsOptionalModule is written inverted from Mandatory. The
            // reboot code is written as "Synapse.ini" or as a decimal number, and
            // PopulateRebootExitCode accepts both. SupportedDevices go back into the
            // "vendor/device" form that PopulateSupportedDevices reads.
            XElement serialized = new XElement("Module",
                new XElement("AdminPrivilegeRequired", AdminRequired ? "true" : "false"),
                new XElement("Checksum", Checksum),
                new XElement("Description", Description),
                new XElement("DisplayName", DisplayName),
                new XElement("DownloadURL", DownloadUrl),
                new XElement("FileName", FileName),
                new XElement("FileSize", FileSize),
                new XElement("InstallationPriority", Priority),
                new XElement("InstallerArguments", Arguments),
                new XElement("InstallLocationParameter", InstallLocationParameter),
                new XElement("InstallerType", IsCompressed ? "Compressed" : "Executable"),
                new XElement("LocalizedDescription", m_localizedDescriptions),
                new XElement("LocalizedReleaseNotes", m_localizedReleaseNotes),
                new XElement("ModuleType", Type),
                new XElement("Name", Name),
                new XElement("Version", ModuleVersion.ToString()),
                new XElement("OldVersion", OldVersion == null ? null : OldVersion.ToString()),
                new XElement("RebootRequired", RestartRequired ? "true" : "false"),
                new XElement("ReleaseNotes", ReleaseNotes),
                new XElement("InstallerRebootExitCode", UseSynapseIniForReboot ? "Synapse.ini" : RebootExitCode.ToString()),
                new XElement("Status", Status),
                new XElement("CompressedExtractPath", ExtractPath),
                new XElement("CompressedLaunchApp", CompressedLaunchApp),
                new XElement("CompressedLaunchAppArguments", CompressedLaunchAppArguments),
                new XElement("CompressedType", CompressionType),
                new XElement("IsProductPrimaryModule", IsMainModule),
                new XElement("IconUrl", IconUrl),
                new XElement("IsOptionalModule", !Mandatory),
                new XElement("Visible", IsVisible),
                new XElement("SynapseRestartRequired", ApplicationRestartRequired),
                new XElement("SubmoduleRestartRequired", SubmoduleRestartRequired),
                new XElement("VID_PID_List", string.Join(";", SupportedDevices.Select(d => d.VendorId + "/" + ((uint)d.FirmwareMajor << 16 | d.DeviceId)))),
                new XElement("MarketingUrl", MarketingUrl),
                new XElement("UninstallFilePath", UninstallFilePath),
                new XElement("UninstallFilePathRegistryKey", UninstallFilePathRegistryKey),
                new XElement("UninstallFilePathRegistryValue", UninstallFilePathRegistryValue),
                new XElement("UninstallParameters", UninstallParameters),
                new XElement("UninstallParametersRegistryKey", UninstallParametersRegistryKey),
                new XElement("UninstallParametersRegistryValue", UninstallParametersRegistryValue),
                new XElement("ModuleDependencies", Dependencies.Select(x => new XElement("ModuleDependency", x))),
                new XElement("IsRequired", IsRequired),
                new XElement("LocalizedPreCondition", m_localizedPreCondition),
                new XElement("LocalizedDisplayName", m_localizedDisplayName),
                new XElement("LocalizedAdditionalDescription", m_localizedAdditionalDescription),
                new XElement("AdditionalDescription", AdditionalDescription),
                new XElement("IconSources", IconSources),
                new XElement("AdditionalMarketingMaterial", m_additionalMarketingMaterial),
                new XElement("SupressReleaseNotes", SupressReleaseNotes));

            if (Device != null)
            {
                serialized.Add(Device.Serialize());
            }

            return serialized;
        }

        public override string ToString()
        {
            return string.Format("UpdateModule: \"AdminRequired\"=\"{0}\", \"Checksum\"=\"{1}\", \"Description\"=\"{2}\", ", AdminRequired, Checksum, Description) +
                string.Format("\"DisplayName\"=\"{0}\", \"DownloadUrl\"=\"{1}\", \"FileName\"=\"{2}\", \"FileSize\"=\"{3}\", ", DisplayName, DownloadUrl, FileName, FileSize) +
                string.Format("\"Priority\"=\"{0}\", \"Arguments\"=\"{1}\", \"InstallLocationParameter\"=\"{2}\", ", Priority, Arguments, InstallLocationParameter) +
                string.Format("\"IsCompressed\"=\"{0}\", \"Type\"=\"{1}\", \"Name\"=\"{2}\", \"ModuleVersion\"=\"{3}\", ", IsCompressed, Type, Name, ModuleVersion) +
                string.Format("\"OldVersion\"=\"{0}\", \"RestartRequired\"=\"{1}\", \"Status\"=\"{2}\", \"IsMainModule\"=\"{3}\", ", OldVersion, RestartRequired, Status, IsMainModule) +
                string.Format("\"IsRequired\"=\"{0}\", \"Mandatory\"=\"{1}\"", IsRequired, Mandatory);
        }
        #endregion

        #region Localization
        /// <summary>
        /// Gets the release notes based on the specified culture.
        /// </summary>
        /// <param name="languageKey">Language culture name.</param>
        /// <returns>The release notes.</returns>
        public string GetReleaseNotes(string languageKey)
        {
            // Suppressed notes return null, not an empty string.
            if (SupressReleaseNotes)
            {
                return null;
            }

            string value = GetLocalizedValue(m_localizedReleaseNotes, "ReleaseNote", languageKey);
            if (String.IsNullOrEmpty(value))
            {
                value = this.ReleaseNotes;
            }
            else
            {
                // Localized notes get the same line-ending normalization that the constructor
                // applied to ReleaseNotes, so both paths return the same format.
                value = value.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", Environment.NewLine).Replace("\t", " ");
            }
         

            return value;
        }

        /// <summary>
        /// Gets the description for this update based on the specified culture.
        /// </summary>
        /// <param name="languageKey">Language culture name.</param>
        /// <returns>The description.</returns>
        public string GetDescription(string languageKey)
        {
            // The plain Description covers a missing language and a missing or unparsable
            // LocalizedDescription alike.
            string value = GetLocalizedValueAlternate(m_localizedDescriptions, "LocalizedString", languageKey);
            if (String.IsNullOrEmpty(value))
            {
                value = this.Description;
            }

            return value;
        }

        /// <summary>
        /// Gets the additional description for this update based on the specified culture.
        /// </summary>
        /// <param name="languageKey">Language culture name.</param>
        /// <returns>The additional notes.</returns>
        public string GetAdditionalDescription(string languageKey)
        {
            string value = GetLocalizedValueAlternate(m_localizedAdditionalDescription, "LocalizedString", languageKey);
            if (String.IsNullOrEmpty(value))
            {
                value = this.AdditionalDescription;
            }

            return value;
        }

        public string GetPreCondition(string languageKey)
        {
            // There is no plain-text fallback. When neither the requested language nor English is
            // present, the result is null.
            string value = GetLocalizedValue(m_localizedPreCondition, "PreCondition", languageKey);

            if (string.IsNullOrEmpty(value))
            {
                // "en-US" is mapped to "en-EN" inside GetLocalizedValue.
                value = GetLocalizedValue(m_localizedPreCondition, "PreCondition", "en-US");
            }

            return value;
        }

        public string GetLocalizedDisplayName(string languageKey)
        {
            string value = GetLocalizedValueAlternate(m_localizedDisplayName, "LocalizedString", languageKey);

            if (string.IsNullOrEmpty(value))
            {
                value = DisplayName;
            }

            return value;
        }

        public MarketingMaterial GetMarketingMaterial(string languageKey)
        {
            try
            {
                // The release-notes suppression flag also hides marketing material.
                if (SupressReleaseNotes)
                {
                    return null;
                }

                // We need to wrap the AdditionalMarkeitngMaterial element to force it to be a an object with a single root element.
                // Without doing so, we risk not being able to successfully run an XDocument.Parse command. One these resultant Documents
                // are successfully built, only the original wrapped child node is retained. To clarify: 
                // <AdditionalMarketingMaterial><foo></foo><bar></bar></AdditionalMarketingMaterial> contains no root element and thus is invalid 
                // XML. By wrapping the result (<AdditionalMarketingMaterial></AdditionalMarketingMaterial> in our code for Serialization)
                // with <AdditionalMarketingMaterial></AdditionalMarketingMaterial> we guarantee a single root node. Thus the XML is constructed
                // as <AdditionalMarketingMaterial><AdditionalMarketingMaterial><foo></foo><bar></bar></AdditionalMarketingMaterial></AdditionalMarketingMaterial>
                // and thus valid.

                string value = m_additionalMarketingMaterial;
                if (string.IsNullOrEmpty(value))
                {
                    return null;
                }

                return new MarketingMaterial(XDocument.Parse(string.Format("<AdditionalMarketingMaterial>{0}</AdditionalMarketingMaterial>", value)), languageKey); // Use the additional AdditionalMarketingMaterial node discussed above.
            }
            catch (Exception e)
            {
                // Any parse or construction failure is logged and yields null, so callers never
                // see the exception.
                Logger.Error("Exception parsing marketing material for language " + languageKey, e);
                return null;
            }
        }

        /// <summary>
        /// Searches the icon source collection by theme.
        /// </summary>
        /// <param name="theme">Theme of the source to get.</param>
        /// <returns>The icon source.</returns>
        public string GetIconSource(string theme)
        {
            return GetIconSourceValue(this.IconSources, theme);
        }

        /// <summary>
        /// Gets the entire list of icon sources.
        /// </summary>
        /// <returns>The list of icon sources.</returns>
        public List<IconSource> GetAllIconSources()
        {
            return GetIconSourceData(IconSources);
        }
        #endregion

        /// <summary>
        /// Gets the fully qualified path to the cached icon file based on the theme.
        /// </summary>
        /// <returns>The cached file path or null.</returns>
        public string GetIconCache(string theme)
        {
            string iconSource = GetIconSource(theme);
            string fileName = GetFileName(iconSource);
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            // The theme also names the subfolder: IconsFolderPath\theme\file. Returns null when
            // that file is not on disk yet.
            string cachedFile = Path.Combine(IconsFolderPath, theme, fileName);
            return File.Exists(cachedFile) ? cachedFile : null;
        }

        /// <summary>
        /// Helper for stripping the trailing file information from a given location.
        /// </summary>
        /// <param name="url">The URL to strip.</param>
        /// <returns>The trailing file name.</returns>
        private string GetFileName(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            // Drops a query string: "icons/a.png?v=3" yields "a.png".
            string value = Path.GetFileName(url);
            if (!string.IsNullOrEmpty(value) && value.Contains("?"))
            {
                value = value.Split('?').FirstOrDefault();
            }

            return value;
        }

        #region Helpers
        /// <summary>
        /// Populates the reboot exit code based on the module.
        /// </summary>
        /// <param name="workItemElement">Module XML.</param>
        private void PopulateRebootExitCode(XElement workItemElement)
        {
            // Reset so that a missing or empty InstallerRebootExitCode leaves the default 0xB007.
            RebootExitCode = 0xB007;
            string exitCode = (string)workItemElement.Element("InstallerRebootExitCode");

            if (String.IsNullOrEmpty(exitCode))
            {
                return;
            }

            // Only the exact, case-sensitive text "Synapse.ini" selects the ini-based reboot
            // check. RebootExitCode is then left at 0xB007 and is not used.
            if (exitCode == "Synapse.ini")
            {
                UseSynapseIniForReboot = true;
                this.RebootExitCode = 0xB007;
                return;
            }

            // Populate the rest of the diagnostics and don't crash.
            int exitCodeValue = 0;
            // Only a lowercase "0x" prefix selects hex: "0xB007" gives 45063. Text that parses in
            // neither form leaves 0, since TryParse writes 0 on failure.
            if (exitCode.StartsWith("0x"))
            {
                int.TryParse(exitCode.Substring(2), NumberStyles.HexNumber, null, out exitCodeValue);
            }
            else
            {
                int.TryParse(exitCode, out exitCodeValue);
            }

            RebootExitCode = exitCodeValue;
        }

        /// <summary>
        /// Populates compression details based on the module.
        /// </summary>
        /// <param name="workItemElement">Module XML.</param>
        private void PopulateCompressionDetails(XElement workItemElement)
        {
            IsCompressed = false;
            string installType = (string)workItemElement.Element("InstallerType");

            // The type name is compared without case. Anything else, including a missing element,
            // marks the module uncompressed and leaves the compressed fields unset.
            if (!"Compressed".Equals(installType, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            IsCompressed = true;
            this.CompressedLaunchApp = (string)workItemElement.Element("CompressedLaunchApp");
            this.CompressedLaunchAppArguments = (string)workItemElement.Element("CompressedLaunchAppArguments");

            // A missing CompressedType means zip. An unknown one also falls back to zip, with a
            // warning.
            string compType = (string)workItemElement.Element("CompressedType");
            if (compType == null)
            {
                compType = "zip";
            }

            switch (compType.ToLower())
            {
                case "zip":
                    this.CompressionType = CompressionTypes.Zip;
                    break;
                case "rar":
                    this.CompressionType = CompressionTypes.Rar;
                    break;
                default:
                    Logger.Warn("Unknown compression type: " + compType + ": Defaulting to zip");
                    this.CompressionType = CompressionTypes.Zip;
                    break;
            }

            // Compressed modules always get a non-null ExtractPath. Uncompressed ones keep null
            // until SetExtractPath is called.
            this.ExtractPath = (string)workItemElement.Element("CompressedExtractPath") ?? String.Empty;
        }

        /// <summary>
        /// Accepts module XML block and grabs the localized elements from it.
        /// </summary>
        /// <param name="localizedXml">Entire module XML to search for localized items.</param>
        /// <param name="elementName">The name of the element searching for.</param>
        /// <param name="languageKey">Language name or culture.</param>
        /// <returns>Value of the element or null.</returns>
        private string GetLocalizedValue(string localizedXml, string elementName, string languageKey)
        {
            try
            {
                if (string.IsNullOrEmpty(localizedXml))
                {
                    return null;
                }

                Logger.Debug("Reading localized " + elementName);

                // This format keys entries by a "name" attribute and marks English with LCID 1033.
                // The stored text must already have a single root element, because it is parsed
                // unwrapped.
                var localizedElements = XDocument.Parse(localizedXml).Descendants(elementName);
                if (localizedElements == null)
                {
                    Logger.Debug("No localized " + elementName + " found");
                    return null;
                }

                if (String.IsNullOrEmpty(languageKey))
                {
                    Logger.Debug("Language key not found: Defaulting to English.");
                    // English entries in this format are keyed "en-EN", so an empty key or "en-US"
                    // is looked up as "en-EN".
                    languageKey = "en-EN";
                }
                else if (languageKey == "en-US")
                {
                    languageKey = "en-EN";
                }

                var match = localizedElements.FirstOrDefault(r => r.Attribute("name").Value == languageKey);

                if (match == null)
                {
                    Logger.Warn("Unable to find " + elementName + " with key " + languageKey + ". Defaulting to English via LCID.");

                    // Default to the English version.
                    match = localizedElements.FirstOrDefault(r => r.Attribute("LCID").Value == "1033");
                }

                if (match == null)
                {
                    Logger.Warn("Localized " + elementName + " for key " + languageKey + " not found.");
                    return null;
                }

                return match.Value;
            }
            catch (Exception e)
            {
                Logger.Error("Exception reading localized " + elementName, e);
            }

            return null;
        }

        /// <summary>
        /// Accepts module XML block and grabs the localized elements from it.
        /// </summary>
        /// <param name="localizedXml">Entire module XML to search for localized items.</param>
        /// <param name="elementName">The name of the element searching for.</param>
        /// <param name="languageKey">Language name or culture.</param>
        /// <returns>Value of the element or null.</returns>
        private string GetLocalizedValueAlternate(string localizedXml, string elementName, string languageKey)
        {
            try
            {
                if (string.IsNullOrEmpty(localizedXml))
                {
                    return null;
                }

                // the new additional description field is a list of language and value objects
                var xmlBuilder = new StringBuilder();
                // The stored value may hold several sibling LocalizedString elements, which
                // XDocument.Parse rejects without a single root. The wrapper supplies one.
                xmlBuilder.AppendLine("<ArrayOfLocalizedString>");
                xmlBuilder.AppendLine(localizedXml);
                xmlBuilder.AppendLine("</ArrayOfLocalizedString>");

                var localizedElements = XDocument.Parse(xmlBuilder.ToString()).Descendants(elementName)?.ToList();
                if (localizedElements == null)
                {
                    return null;
                }

                // instead of iterating through the localized elements to find the value matching the language, just create a dictionary and pull the value for the key
                var dic = new Dictionary<string, string>();
                foreach (var el in localizedElements)
                {
                    string language = el.Descendants("LanguageCultureName")?.FirstOrDefault()?.Value;
                    string value = el.Descendants("Value")?.FirstOrDefault()?.Value;

                    if (!string.IsNullOrEmpty(language) && !string.IsNullOrEmpty(value))
                    {
                        try
                        { 
                            // Stored "en-EN" entries are keyed as "en-US" so that they meet the
                            // normalized request key below.
                            if (language.Equals("en-EN"))
                            {
                                language = "en-US";
                            }

                            // On duplicate languages the first entry wins: Add throws for the
                            // later one and the catch drops it. Entries with an empty language or
                            // value never get here.
                            dic.Add(language, value);
                        }
                        catch (Exception)
                        {
                            // ignored - key already exists...
                        }
                    }
                }

                // use en-US as default, if language key isn't set
                if (String.IsNullOrEmpty(languageKey))
                {
                    languageKey = "en-US";
                }
                else if (languageKey == "en-EN") // en-EN doesn't exist anymore but use it as default value, when getting the language value
                {
                    languageKey = "en-US";
                }

                // finally try getting the language value from the dictionary
                dic.TryGetValue(languageKey, out string val);

                // zh-CHT may be requested where the localization uses zh-TW.
                if (val == null && languageKey == "zh-CHT")
                {
                    dic.TryGetValue("zh-TW", out val);
                }

                return val;

            }
            catch (Exception e)
            {
                Logger.Error($"Exception reading the localization of {elementName} in {languageKey}", e);
            }

            return null;
        }

        /// <summary>
        /// Builds the icon source list from the xml snippet.
        /// </summary>
        /// <param name="iconSourcesXml">The xml snippet.</param>
        /// <returns>The list of icon source.</returns>
        private List<IconSource> GetIconSourceData(string iconSourcesXml)
        {
            try
            {
                if (string.IsNullOrEmpty(iconSourcesXml))
                {
                    // Returns null for empty input but an empty list when parsing fails, so
                    // callers of GetAllIconSources must handle both.
                    return null;
                }

                // the icon sources field is a list of theme and url objects
                var xmlBuilder = new StringBuilder();
                xmlBuilder.AppendLine("<ArrayOfIconSource>");
                xmlBuilder.AppendLine(iconSourcesXml);
                xmlBuilder.AppendLine("</ArrayOfIconSource>");

                var localizedElements = XDocument.Parse(xmlBuilder.ToString()).Descendants("IconSource")?.ToList();
                if (localizedElements == null)
                {
                    return null;
                }

                var icons = new List<IconSource>();
                foreach (var el in localizedElements)
                {
                    string theme = el.Descendants("Theme")?.FirstOrDefault()?.Value;
                    string value = el.Descendants("Url")?.FirstOrDefault()?.Value;

                    // Entries lacking a theme or a URL are skipped.
                    if (!string.IsNullOrEmpty(theme) && !string.IsNullOrEmpty(value))
                    {
                        try
                        {
                            icons.Add(new IconSource(theme, value));
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    }
                }

                return icons;
            }
            catch (Exception e)
            {
                Logger.Error("Exception creating icon source list", e);
            }

            return new List<IconSource>();
        }

        /// <summary>
        /// Finds the icon source matching the theme.
        /// </summary>
        /// <param name="iconSourcesXml">The xml snippet.</param>
        /// <param name="theme">The color theme.</param>
        /// <returns>The icon source.</returns>
        private string GetIconSourceValue(string iconSourcesXml, string theme)
        {
            try
            {
                // The first matching theme wins and the comparison is case-sensitive. No match
                // returns null.
                return GetIconSourceData(iconSourcesXml).FirstOrDefault(x => x.Theme == theme)?.Url;
            }
            catch (Exception e)
            {
                Logger.Error($"Exception retrieving icon for {theme}", e);
            }

            return null;
        }

        #endregion

        public override int GetHashCode()
        {
            // The hash uses only Name. This stays consistent with Equals, since equal modules
            // share a Name. Requires Name to be non-null.
            return Name.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // If parameter is null, return false.
            if (obj == null)
            {
                return false;
            }

            // If parameter cannot be cast to UpdateModule, return false.
            UpdateModule um = obj as UpdateModule;
            // Casting to object compares references and avoids calling this type's overloaded ==
            // from within Equals.
            if ((object)um == null)
            {
                return false;
            }

            // Return true if the fields match:
            if (Name != um.Name)
            {
                return false;
            }

            // Identity is Name plus ModuleVersion. Other fields, including Status and OldVersion,
            // do not affect equality. Version's != compares values.
            if (ModuleVersion != um.ModuleVersion)
            {
                return false;
            }

            return true;
        }

        public static bool operator ==(UpdateModule lhs, UpdateModule rhs)
        {
            // Same instance or both null.
            if (Object.ReferenceEquals(lhs, rhs))
            {
                return true;
            }

            // The casts keep the null checks from recursing into this operator.
            if (((object)lhs == null) || ((object)rhs == null))
            {
                return false;
            }

            return lhs.Equals(rhs);
        }

        public static bool operator !=(UpdateModule lhs, UpdateModule rhs)
        {
            return !(lhs == rhs);
        }

        /// <summary>
        /// Internal logger.
        /// </summary>
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger("UpdateModule");
    }
}
