/*
 * Holds the stored record of one installed module (name, version, postponed version, mandatory
 * flag, uninstall and install-location settings, display texts and icon sources) and converts it
 * to and from a "Module" XML element. An instance is built either from an UpdateModule, whose
 * values UpdateModuleInformation can later copy in while reporting whether anything changed, or
 * from an element in the shape Serialize writes. The seven uninstall and install-location strings
 * are AES-encrypted by Serialize and decrypted by the XML constructor with the same static key and
 * IV, so both directions must keep using one pair. Localized texts and icon sources are kept as
 * raw XML fragments and parsed again on every lookup, falling back to an English entry or the
 * non-localized value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using log4net;

namespace Ixtelin.Updater
{
    /// <summary>
    /// Both constructors assign ModuleVersion through its setter, so it is never null after
    /// construction; PostponedVersion is only assigned by the XML constructor.
    /// </summary>
    public class InstalledModule
    {
        /// <summary>
        /// log4net logger used to record parse and decryption failures that are swallowed and
        /// turned into null or empty results.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger("InstalledModule");
        /// <summary>
        /// Base64 key and IV shared by Encrypt and Decrypt; they must decode to 32 and 16 bytes to
        /// fit KeySize 256 and BlockSize 128, or assigning Key or IV throws.
        /// </summary>
        private static readonly string m_keyString = "CRt5M7Uo0qwEWfYg90e98OEP9Fkg/cXzqDS+XZpxIgs=";
        private static readonly string m_iv = "guIArkJP8XNEScNYErUP1Q==";
        private string m_name;
        private Version m_version;
        private Version m_postponedVersion;

        public string Name
        {
            get { return m_name; }

            private set
            {
                // Null and empty names are rejected with different exception types; a
                // whitespace-only name passes both checks.
                if (value == null)
                {
                    throw new ArgumentNullException("name");
                }

                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentOutOfRangeException("name cannot be empty");
                }

                m_name = value;
            }
        }

        /// <summary>
        /// Gets or sets the current version installed for this module
        /// </summary>
        public Version ModuleVersion
        {
            get { return m_version; }

            set
            {
                if (value == null)
                {
                    m_version = new Version(0, 0, 0, 0);
                    return;
                }

                m_version = value;
            }
        }

        /// <summary>
        /// Gets or sets the version user postponed to be updated
        /// </summary>
        public Version PostponedVersion
        {
            get { return m_postponedVersion; }

            set
            {
                if (value == null)
                {
                    m_postponedVersion = new Version(0, 0, 0, 0);
                    return;
                }

                m_postponedVersion = value;
            }
        }

        /// <summary>
        /// Null means the flag was not given; Serialize writes it as an empty element, which the
        /// XML constructor reads back as null.
        /// </summary>
        public bool? Mandatory { get; set; }

        public string IconUrl { get; set; }

        /// <summary>
        /// This and the six settings after it are plain text in memory and encrypted only inside
        /// the element Serialize returns.
        /// </summary>
        public string UninstallFilePath { get; set; }

        public string UninstallFilePathRegistryKey { get; set; }

        public string UninstallFilePathRegistryValue { get; set; }

        public string UninstallParameters { get; set; }

        public string UninstallParametersRegistryKey { get; set; }

        public string UninstallParametersRegistryValue { get; set; }

        public string InstallLocationParameter { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// The Localized* properties hold XML fragments rather than display text; the Get* methods
        /// below parse them for a language.
        /// </summary>
        public string LocalizedDisplayName { get; set; }

        public string Description { get; set; }

        public string LocalizedDescription { get; set; }

        public string AdditionalDescription { get; set; }

        public string LocalizedAdditionalDescription { get; set; }

        public string ReleaseNotes { get; set; }

        public string LocalizedReleaseNotes { get; set; }

        public string LocalizedPreCondition { get; set; }

        public string MarketingUrl { get; set; }

        /// <summary>
        /// Fragment of IconSource elements, each with Theme and Url children, parsed by
        /// GetIconSourceData.
        /// </summary>
        public string IconSources { get; set; }

        /// <summary>
        /// Excluded from XmlSerializer output because it is computed: the fixed Icons folder under
        /// the common application data folder.
        /// </summary>
        [XmlIgnore]
        public string IconsFolderPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Ixtelin", "Ixtelin Central", "Icons");
            }
        }

        /// <summary>
        /// Create Module Information
        /// </summary>
        /// <param name="name">module name</param>
        /// <param name="ver">current version</param>
        /// <param name="updateModule">update module structure</param>
        public InstalledModule(string name, Version ver, UpdateModule updateModule)
        {
            Name = name;
            ModuleVersion = ver;
            // With a null updateModule every optional property ends up null, leaving only Name and
            // ModuleVersion set.
            Mandatory = updateModule?.Mandatory;
            UninstallFilePath = updateModule?.UninstallFilePath;
            UninstallFilePathRegistryKey = updateModule?.UninstallFilePathRegistryKey;
            UninstallFilePathRegistryValue = updateModule?.UninstallFilePathRegistryValue;
            UninstallParameters = updateModule?.UninstallParameters;
            UninstallParametersRegistryKey = updateModule?.UninstallParametersRegistryKey;
            UninstallParametersRegistryValue = updateModule?.UninstallParametersRegistryValue;
            InstallLocationParameter = updateModule?.InstallLocationParameter;
            DisplayName = updateModule?.DisplayName;
            LocalizedDisplayName = updateModule?.m_localizedDisplayName;
            Description = updateModule?.Description;
            LocalizedDescription = updateModule?.m_localizedDescriptions;
            AdditionalDescription = updateModule?.AdditionalDescription;
            LocalizedAdditionalDescription = updateModule?.m_localizedAdditionalDescription;
            ReleaseNotes = updateModule?.ReleaseNotes;
            LocalizedReleaseNotes = updateModule?.m_localizedReleaseNotes;
            LocalizedPreCondition = updateModule?.m_localizedPreCondition;
            MarketingUrl = updateModule?.MarketingUrl;
            IconSources = updateModule?.IconSources;
            IconUrl = updateModule?.IconUrl;
        }

        /// <summary>
        /// Create Module Information from XML element
        /// </summary>
        /// <param name="moduleElement">xml element</param>
        public InstalledModule(XElement moduleElement)
        {
            // Strips namespaces from every descendant (and so changes the caller's element), so
            // the plain-name Descendants lookups below match namespaced input too.
            foreach (var element in moduleElement.Descendants())
            {
                element.Name = element.Name.LocalName;
            }

            // Descendants searches all depths, so the first Name element in document order is
            // used, even a nested one.
            var nameElement = moduleElement.Descendants("Name").FirstOrDefault();
            if (nameElement == null)
            {
                throw new ArgumentException("XML is missing elemnt: Name");
            }

            Name = nameElement.Value;

            var versionElement = moduleElement.Descendants("Version").FirstOrDefault();
            if (string.IsNullOrEmpty(versionElement?.Value))
            {
                ModuleVersion = new Version(0, 0, 0, 0);
            }
            else
            {
                while (versionElement.Value.Count(x => x == '.') < 3)
                {
                    versionElement.Value = versionElement.Value + ".0";
                }

                if (versionElement.Value.Count(x => x == '.') > 3)
                {
                    var comp = versionElement.Value.Split('.');
                    versionElement.Value = string.Join(".", comp.Take(4));
                }

                // Non-numeric components make the Version constructor throw, and that exception
                // leaves this constructor.
                ModuleVersion = new Version(versionElement.Value);
            }

            var postPonedVersionElement = moduleElement.Descendants("PostponedVersion").FirstOrDefault();
            if (string.IsNullOrEmpty(postPonedVersionElement?.Value))
            {
                PostponedVersion = new Version(0, 0, 0, 0);
            }
            else
            {
                while (postPonedVersionElement.Value.Count(x => x == '.') < 3)
                {
                    postPonedVersionElement.Value = postPonedVersionElement.Value + ".0";
                }

                PostponedVersion = new Version(postPonedVersionElement.Value);
            }

            // Casting a null XElement to string yields null, so a missing element gives null,
            // while an empty element gives "".
            IconUrl = (string)moduleElement.Descendants("IconUrl").FirstOrDefault();


            var mandatoryElement = moduleElement.Descendants("Mandatory").FirstOrDefault();
            // Empty or missing means null; any other text is true only if it equals "true"
            // ignoring case, so "yes" or "1" becomes false.
            Mandatory = string.IsNullOrEmpty((string)mandatoryElement)
                ? null
                : new bool?(GetAsBool(mandatoryElement, true));

            DisplayName = (string)moduleElement.Descendants("DisplayName").FirstOrDefault();
            LocalizedDisplayName = (string)moduleElement.Descendants("LocalizedDisplayName").FirstOrDefault();

            IconSources = (string)moduleElement.Descendants("IconSources").FirstOrDefault();

            var uninstallFilePath = (string)moduleElement.Descendants("UninstallFilePath").FirstOrDefault();
            var uninstallFilePathRegistryKey = (string)moduleElement.Descendants("UninstallFilePathRegistryKey").FirstOrDefault();
            var uninstallFilePathRegistryValue = (string)moduleElement.Descendants("UninstallFilePathRegistryValue").FirstOrDefault();
            var uninstallParameters = (string)moduleElement.Descendants("UninstallParameters").FirstOrDefault();
            var uninstallParametersRegistryKey = (string)moduleElement.Descendants("UninstallParametersRegistryKey").FirstOrDefault();
            var uninstallParametersRegistryValue = (string)moduleElement.Descendants("UninstallParametersRegistryValue").FirstOrDefault();
            var installLocationParameter = (string)moduleElement.Descendants("InstallLocationParameter").FirstOrDefault();

            // Decrypt returns null and empty input unchanged, so elements written empty by
            // Serialize come back as "" rather than null.
            UninstallFilePath = Decrypt(uninstallFilePath);
            UninstallFilePathRegistryKey = Decrypt(uninstallFilePathRegistryKey);
            UninstallFilePathRegistryValue = Decrypt(uninstallFilePathRegistryValue);
            UninstallParameters = Decrypt(uninstallParameters);
            UninstallParametersRegistryKey = Decrypt(uninstallParametersRegistryKey);
            UninstallParametersRegistryValue = Decrypt(uninstallParametersRegistryValue);
            InstallLocationParameter = Decrypt(installLocationParameter);
        }

        public string GetLocalizedDisplayName(string languageKey)
        {
            // Null or empty localized text (no fragment, no matching language, parse error) falls
            // back to the plain DisplayName.
            string localizeName = GetLocalizedValueAlternate(LocalizedDisplayName, "LocalizedString", languageKey);

            if (string.IsNullOrEmpty(localizeName))
            {
                localizeName = DisplayName;
            }

            return localizeName;
        }

        public string GetIconSource(string theme)
        {
            // The IconSources fragment is parsed again on every call; nothing is cached.
            return GetIconSourceValue(IconSources, theme);
        }

        public List<IconSource> GetAllIconSources()
        {
            // Returns null when IconSources is empty and an empty list when the fragment cannot be
            // parsed.
            return GetIconSourceData(IconSources);
        }

        public string GetIconCache(string theme)
        {
            // Only looks for an icon already on disk under IconsFolderPath/theme/fileName; it
            // neither downloads nor creates one.
            var url = GetIconSource(theme);
            var fileName = GetFileName(url);

            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            // Returns null when the file is not there, so callers can tell a cache miss from a
            // hit.
            var resultIcon = Path.Combine(IconsFolderPath, theme, fileName);
            return File.Exists(resultIcon) ? resultIcon : null;
        }

        public string GetDescription(string languageKey)
        {
            // Same lookup and fallback as GetLocalizedDisplayName, applied to the description
            // fragment.
            string localizedDescription = GetLocalizedValueAlternate(LocalizedDescription, "LocalizedString", languageKey);

            if (string.IsNullOrEmpty(localizedDescription))
            {
                localizedDescription = Description;
            }

            return localizedDescription;
        }

        public string GetAdditionalDescription(string languageKey)
        {
            string localizedDescription = GetLocalizedValueAlternate(LocalizedAdditionalDescription, "LocalizedString", languageKey);

            if (string.IsNullOrEmpty(localizedDescription))
            {
                localizedDescription = AdditionalDescription;
            }

            return localizedDescription;
        }

        public string GetPreCondition(string languageKey)
        {
            // Uses GetLocalizedValue, which parses the fragment as a whole document, so
            // LocalizedPreCondition must have one root element, unlike the fragments wrapped by
            // GetLocalizedValueAlternate.
            var localizedPreCondition = this.GetLocalizedValue(LocalizedPreCondition, "PreCondition", languageKey);

            if (string.IsNullOrEmpty(localizedPreCondition))
            {
                // Second attempt with "en-US", which GetLocalizedValue maps to "en-EN"; if that
                // also finds nothing the result is null, since there is no non-localized
                // precondition.
                localizedPreCondition = this.GetLocalizedValue(LocalizedPreCondition, "PreCondition", "en-US");
            }

            return localizedPreCondition;
        }

        public bool UpdateModuleInformation(UpdateModule updateModule)
        {
            // Copies exactly the optional properties Serialize writes (mandatory flag, icon URL,
            // the seven encrypted settings, display names and icon sources); descriptions and
            // release notes are left as they are.
            var isUpdated = false;

            // Nullable comparison: null against false counts as a change, as does true against
            // null.
            if (Mandatory != updateModule.Mandatory)
            {
                Mandatory = updateModule.Mandatory;
                isUpdated = true;
            }

            // Static object.Equals compares string contents but treats null and "" as different,
            // so an element read back as "" differs from a null in updateModule.
            if (!Equals(IconUrl, updateModule.IconUrl))
            {
                IconUrl = updateModule.IconUrl;
                isUpdated = true;
            }

            if (!Equals(UninstallFilePath, updateModule.UninstallFilePath))
            {
                UninstallFilePath = updateModule.UninstallFilePath;
                isUpdated = true;
            }

            if (!Equals(UninstallFilePathRegistryKey, updateModule.UninstallFilePathRegistryKey))
            {
                UninstallFilePathRegistryKey = updateModule.UninstallFilePathRegistryKey;
                isUpdated = true;
            }

            if (!Equals(UninstallFilePathRegistryValue, updateModule.UninstallFilePathRegistryValue))
            {
                UninstallFilePathRegistryValue = updateModule.UninstallFilePathRegistryValue;
                isUpdated = true;
            }

            if (!Equals(UninstallParameters, updateModule.UninstallParameters))
            {
                UninstallParameters = updateModule.UninstallParameters;
                isUpdated = true;
            }

            if (!Equals(UninstallParametersRegistryKey, updateModule.UninstallParametersRegistryKey))
            {
                UninstallParametersRegistryKey = updateModule.UninstallParametersRegistryKey;
                isUpdated = true;
            }

            if (!Equals(UninstallParametersRegistryValue, updateModule.UninstallParametersRegistryValue))
            {
                UninstallParametersRegistryValue = updateModule.UninstallParametersRegistryValue;
                isUpdated = true;
            }

            if (!Equals(InstallLocationParameter, updateModule.InstallLocationParameter))
            {
                InstallLocationParameter = updateModule.InstallLocationParameter;
                isUpdated = true;
            }

            if (!Equals(DisplayName, updateModule.DisplayName))
            {
                DisplayName = updateModule.DisplayName;
                isUpdated = true;
            }

            if (!Equals(LocalizedDisplayName, updateModule.m_localizedDisplayName))
            {
                LocalizedDisplayName = updateModule.m_localizedDisplayName;
                isUpdated = true;
            }

            if (!Equals(IconSources, updateModule.IconSources))
            {
                IconSources = updateModule.IconSources;
                isUpdated = true;
            }

            // True when at least one property was replaced, telling the caller the stored record
            // differs from what Serialize last produced.
            return isUpdated;
        }

        private List<IconSource> GetIconSourceData(string iconSourcesXml)
        {
            try
            {
                // Empty input gives null, while a parse failure further down gives an empty list.
                if (string.IsNullOrEmpty(iconSourcesXml))
                {
                    return null;
                }

                // The stored value is a list of sibling elements with no single root, so it is
                // wrapped in one before XDocument.Parse can read it.
                var sb = new StringBuilder();
                sb.AppendLine("<ArrayOfIconSource>");
                sb.AppendLine(iconSourcesXml);
                sb.AppendLine("</ArrayOfIconSource>");

                var elements = XDocument.Parse(sb.ToString()).Descendants("IconSource")?.ToList();

                if (elements == null)
                {
                    return null;
                }

                var iconSources = new List<IconSource>();

                foreach (XElement element in elements)
                {
                    var theme = element.Descendants("Theme")?.FirstOrDefault()?.Value;
                    var url = element.Descendants("Url")?.FirstOrDefault()?.Value;

                    // Entries missing a Theme or a Url are skipped, as are entries whose
                    // IconSource constructor throws.
                    if (!string.IsNullOrEmpty(theme) && !string.IsNullOrEmpty(url))
                    {
                        try
                        {
                            iconSources.Add(new IconSource(theme, url));
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                return iconSources;
            }
            catch (Exception ex)
            {
                // Malformed XML is logged and reported as an empty list rather than thrown.
                Logger.Error("Exception creating icon source list", ex);
            }

            return new List<IconSource>();
        }

        private string GetFileName(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            // Path.GetFileName keeps a query string, so "icons/app.png?v=3" first gives
            // "app.png?v=3" and the split below leaves "app.png".
            var result = Path.GetFileName(url);
            if (!string.IsNullOrEmpty(result) && result.Contains("?"))
            {
                result = result.Split('?').FirstOrDefault();
            }

            return result;
        }

        private string GetIconSourceValue(string iconSourcesXml, string theme)
        {
            try
            {
                // Theme matching is exact and case-sensitive; the first matching entry wins, and
                // no match or no sources gives null.
                return GetIconSourceData(iconSourcesXml)?.FirstOrDefault(x => x.Theme == theme)?.Url;
            }
            catch (Exception e)
            {
                Logger.Error($"Exception retrieving icon for {theme}", e);
            }

            return null;
        }

        private string GetLocalizedValue(string localizedXml, string elementName, string languageKey)
        {
            try
            {
                // Null or empty input returns null without parsing.
                if (string.IsNullOrEmpty(localizedXml))
                {
                    return null;
                }

                // Parsed as a complete document, so a fragment with several top-level elements
                // throws here and is logged below.
                var elements = XDocument.Parse(localizedXml).Descendants(elementName);

                if (elements == null)
                {
                    return null;
                }

                // Both an empty key and "en-US" are looked up as "en-EN", the form used for
                // English entries in this fragment.
                if (string.IsNullOrEmpty(languageKey))
                {
                    languageKey = "en-EN";
                }
                else if (languageKey == "en-US")
                {
                    languageKey = "en-EN";
                }

                // An element lacking a name attribute makes this lookup throw, which ends in the
                // catch and a null result.
                var selected = elements.FirstOrDefault(r => r.Attribute("name").Value == languageKey);

                if (selected == null)
                {
                    // If the requested language is absent, the element whose LCID attribute is
                    // "1033" is used instead.
                    selected = elements.FirstOrDefault(r => r.Attribute("LCID").Value == "1033");
                }

                if (selected == null)
                {
                    return null;
                }

                return selected.Value;
            }
            catch (Exception ex)
            {
                // Any parse or lookup failure is logged and reported as null, which callers treat
                // as "no localized value".
                Logger.Error($"Exception reading the localization of {elementName} in {languageKey}", ex);
            }

            return null;
        }

        private string GetLocalizedValueAlternate(string localizedXml, string elementName, string languageKey)
        {
            try
            {
                if (string.IsNullOrEmpty(localizedXml))
                {
                    return null;
                }

                // Wrapped in a synthetic root so a list of sibling LocalizedString elements parses
                // as one document.
                var sb = new StringBuilder();
                sb.AppendLine("<ArrayOfLocalizedString>");
                sb.AppendLine(localizedXml);
                sb.AppendLine("</ArrayOfLocalizedString>");

                var elements = XDocument.Parse(sb.ToString()).Descendants(elementName)?.ToList();

                if (elements == null)
                {
                    return null;
                }

                // Maps a culture name to its text; only entries with both LanguageCultureName and
                // Value filled in are kept.
                var languageResources = new Dictionary<string, string>();

                foreach (XElement element in elements)
                {
                    var lang = element.Descendants("LanguageCultureName")?.FirstOrDefault()?.Value;
                    var value = element.Descendants("Value")?.FirstOrDefault()?.Value;

                    if (!string.IsNullOrEmpty(lang) && !string.IsNullOrEmpty(value))
                    {
                        try
                        {
                            // Stored "en-EN" entries are renamed to "en-US" so they match the key
                            // normalization below; for example en-EN "Editor" is found by a
                            // request for "en-US".
                            if (lang.Equals("en-EN"))
                            {
                                lang = "en-US";
                            }

                            // Dictionary.Add throws on a repeated culture name; the exception is
                            // swallowed, so the first entry for a culture wins.
                            languageResources.Add(lang, value);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                // An empty key or "en-EN" is looked up as "en-US", the opposite direction from
                // GetLocalizedValue.
                if (string.IsNullOrEmpty(languageKey))
                {
                    languageKey = "en-US";
                }
                else if (languageKey == "en-EN")
                {
                    languageKey = "en-US";
                }

                string returnValue;
                // TryGetValue leaves returnValue null when the culture is missing, so an unknown
                // language yields null rather than an exception.
                languageResources.TryGetValue(languageKey, out returnValue);

                return returnValue;
            }
            catch (Exception ex)
            {
                Logger.Error($"Exception reading the localization of {elementName} in {languageKey}", ex);
            }

            return null;
        }

        /// <summary>
        /// Converts an XElement to its corresponding boolean value
        /// </summary>
        /// <param name="element">Element to convert</param>
        /// <param name="defaultValue">Valeu to return when element is not recognized</param>
        /// <returns>Boolean representation of an element</returns>
        private bool GetAsBool(XElement element, bool defaultValue)
        {
            // defaultValue is returned only for a null element; any present element is judged
            // purely by its text.
            var ret = defaultValue;

            if (element != null)
            {
                return ((string)element).Equals("true", StringComparison.OrdinalIgnoreCase);
            }

            return ret;
        }

        /// <summary>
        /// Encrypts a string with predefined settings
        /// </summary>
        /// <param name="data">Data to encrypt</param>
        /// <returns>Encrypted data</returns>
        private string Encrypt(string data)
        {
            // Null and empty strings are returned as they are, so they are written unencrypted and
            // Decrypt passes them back unchanged.
            if (string.IsNullOrEmpty(data))
            {
                return data;
            }

            // Only block and key size are set, so mode and padding stay at the Aes defaults (CBC
            // and PKCS7), which Decrypt must match.
            var aes = Aes.Create();
            aes.BlockSize = 128;
            aes.KeySize = 256;
            aes.Key = Convert.FromBase64String(m_keyString);
            aes.IV = Convert.FromBase64String(m_iv);

            using (MemoryStream msEncrypt = new MemoryStream())
            using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, aes.CreateEncryptor(), CryptoStreamMode.Write))
            {
                byte[] utfData = Encoding.UTF8.GetBytes(data);
                csEncrypt.Write(utfData, 0, utfData.Length);
                // FlushFinalBlock writes the padded last block; reading the memory stream before
                // it would lose the tail of the data.
                csEncrypt.FlushFinalBlock();
                var resultData = msEncrypt.ToArray();

                // Base64 keeps the binary ciphertext usable as XML element text.
                return Convert.ToBase64String(resultData);
            }
        }

        /// <summary>
        /// Decrypts a base64 encoded string
        /// </summary>
        /// <param name="encryptedData">Encrypted data</param>
        /// <returns>The decrypted data in string format</returns>
        private string Decrypt(string encryptedData)
        {
            // Null and empty input is returned as is, the counterpart of Encrypt's pass-through.
            if (string.IsNullOrEmpty(encryptedData))
            {
                return encryptedData;
            }

            var aes = Aes.Create();
            aes.BlockSize = 128;
            aes.KeySize = 256;
            aes.Key = Convert.FromBase64String(m_keyString);
            aes.IV = Convert.FromBase64String(m_iv);

            // This conversion sits outside the try, so text that is not Base64 throws a
            // FormatException to the caller instead of returning null.
            var buf = Convert.FromBase64String(encryptedData);
            // A buffer as long as the ciphertext is enough, because removing padding only ever
            // shortens the data.
            var decrypted = new byte[buf.Length];
            int read = 0;
            int count;

            try
            {
                using (MemoryStream ms = new MemoryStream(buf))
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                {
                    // Read may return fewer bytes than asked, so it is called until the end.
                    while ((count = cs.Read(decrypted, read, decrypted.Length - read)) > 0)
                    {
                        read += count;
                    }
                }

                // Only the bytes actually read are decoded; trailing NUL characters are then
                // removed from the string.
                return Encoding.UTF8.GetString(decrypted, 0, read).TrimEnd("\0".ToCharArray());
            }
            catch (Exception e)
            {
                // Wrong key, IV or padding is logged as a warning and gives null, so the property
                // stays empty rather than failing construction.
                Logger.Warn("Exception decrypting serialized data", e);
                return null;
            }
        }

        public XElement Serialize()
        {
            // Encrypted copies are made here only for the output element; the properties
            // themselves keep their plain values.
            var encryptedUninstallFilePath = Encrypt(this.UninstallFilePath);
            var encryptedUninstallFilePathRegistryKey = Encrypt(this.UninstallFilePathRegistryKey);
            var encryptedUninstallFilePathRegistryValue = Encrypt(this.UninstallFilePathRegistryValue);
            var encryptedUninstallParameters = Encrypt(this.UninstallParameters);
            var encryptedUninstallParametersRegistryKey = Encrypt(this.UninstallParametersRegistryKey);
            var encryptedUninstallParametersRegistryValue = Encrypt(this.UninstallParametersRegistryValue);
            var encryptedInstallLocationParameter = Encrypt(this.InstallLocationParameter);

            // Element names match the lookups in the XML constructor, so the result can be read
            // back by it; descriptions and release notes are not written and come back null.
            XElement root = new XElement("Module",
                new XElement("Name", this.Name),
                new XElement("Version", this.ModuleVersion),
                new XElement("Mandatory", this.Mandatory),
                new XElement("IconUrl", this.IconUrl),
                new XElement("UninstallFilePath", encryptedUninstallFilePath),
                new XElement("UninstallFilePathRegistryKey", encryptedUninstallFilePathRegistryKey),
                new XElement("UninstallFilePathRegistryValue", encryptedUninstallFilePathRegistryValue),
                new XElement("UninstallParameters", encryptedUninstallParameters),
                new XElement("UninstallParametersRegistryKey", encryptedUninstallParametersRegistryKey),
                new XElement("UninstallParametersRegistryValue", encryptedUninstallParametersRegistryValue),
                new XElement("InstallLocationParameter", encryptedInstallLocationParameter),
                new XElement("DisplayName", this.DisplayName),
                new XElement("LocalizedDisplayName", this.LocalizedDisplayName),
                new XElement("IconSources", this.IconSources));

            // PostponedVersion is written only when IsEmpty reports false for it, so the reader
            // then falls back to 0.0.0.0.
            if (!this.PostponedVersion.IsEmpty())
            {
                root.Add(new XElement("PostponedVersion", this.PostponedVersion));
            }

            return root;
        }
    }
}
