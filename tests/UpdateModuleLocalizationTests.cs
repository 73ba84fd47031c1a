/*
 * Tests how an update module picks its texts for a requested language. Localized builds escaped
 * LocalizedString blocks for three languages, and Marketing builds a marketing block localized in
 * one language only. Texts holds a feed's plain and localized texts. The tests cover exact
 * matches, fallbacks, release notes and preconditions keyed by name, marketing material, and icon
 * sources with their on-disk cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Ixtelin.Updater.Tests
{
    public class UpdateModuleLocalizationTests
    {
        private static string Localized(string prefix)
        {
            // Each value is the prefix plus its language, for example "name de-DE", so the suffix
            // shows which entry was chosen.
            return string.Concat(new[] { "en-EN", "zh-TW", "de-DE" }.Select(lang =>
                "<LocalizedString><LanguageCultureName>" + lang + "</LanguageCultureName><Value>" + prefix + " " + lang + "</Value></LocalizedString>"));
        }

        private static string Marketing(string localizedLanguage)
        {
            // Only the localized copies end in "!", so a result shows whether a localized or a
            // plain value was used. The second bullet has an empty localized block.
            string loc = "<Loc><LanguageCultureName>" + localizedLanguage + "</LanguageCultureName><Value>{0}</Value></Loc>";
            return "<DisplayName>Name</DisplayName><DisplayNameLocalized>" + string.Format(loc, "Name!") + "</DisplayNameLocalized>" +
                "<Description>Text</Description><DescriptionLocalized>" + string.Format(loc, "Text!") + "</DescriptionLocalized>" +
                "<BulletPoints><Bullet><Value>One</Value><ValueLocalized>" + string.Format(loc, "One!") + "</ValueLocalized></Bullet>" +
                "<Bullet><Value>Two</Value><ValueLocalized /></Bullet></BulletPoints>";
        }

        /// <summary>
        /// The localized release note mixes \r\n, a lone \r and a tab to check how they are
        /// normalized. Texts[5] is the plain ReleaseNotes element and is also used on its own.
        /// </summary>
        private static readonly XElement[] Texts =
        {
            new XElement("Description", "desc"),
            new XElement("AdditionalDescription", "more"),
            new XElement("LocalizedDisplayName", Localized("name")),
            new XElement("LocalizedDescription", Localized("desc")),
            new XElement("LocalizedAdditionalDescription", Localized("more")),
            new XElement("ReleaseNotes", "plain\r\nnotes"),
            new XElement("LocalizedReleaseNotes",
                "<Notes><ReleaseNote name='en-EN' LCID='1033'>en\r\na\rb\tc</ReleaseNote><ReleaseNote name='de-DE' LCID='1031'>de</ReleaseNote></Notes>"),
            new XElement("LocalizedPreCondition",
                "<Conditions><PreCondition name='en-EN' LCID='1033'>close apps</PreCondition><PreCondition name='de-DE' LCID='1031'>Apps schließen</PreCondition></Conditions>"),
        };

        /// <summary>
        /// Per these expectations, en-US and an empty language both land on the en-EN entry, and
        /// zh-CHT maps to zh-TW.
        /// </summary>
        [Theory]
        [InlineData("de-DE", " de-DE")]
        [InlineData("en-US", " en-EN")]
        [InlineData("", " en-EN")]
        [InlineData("zh-CHT", " zh-TW")]
        public void LocalizedStringsAnswerTheRequestedLanguage(string language, string suffix)
        {
            var module = new UpdateModule(UpdateModuleFeedTests.Feed(Texts));

            Assert.Equal("name" + suffix, module.GetLocalizedDisplayName(language));
            Assert.Equal("desc" + suffix, module.GetDescription(language));
            Assert.Equal("more" + suffix, module.GetAdditionalDescription(language));
        }

        [Fact]
        public void LocalizedStringsFallBackToPlainTextForMissingLanguage()
        {
            var module = new UpdateModule(UpdateModuleFeedTests.Feed(Texts));

            // fr-FR has no entry and, unlike en-US, does not reach the English one. Each getter
            // falls back to its plain element instead.
            Assert.Equal("Mouse", module.GetLocalizedDisplayName("fr-FR"));
            Assert.Equal("desc", module.GetDescription("fr-FR"));
            Assert.Equal("more", module.GetAdditionalDescription("fr-FR"));
        }

        [Fact]
        public void ReleaseNotesAndPreConditionAreKeyedByNameWithEnglishFallback()
        {
            var module = new UpdateModule(UpdateModuleFeedTests.Feed(Texts));
            // Both \r\n and a lone \r become Environment.NewLine, and a tab becomes a space.
            string nl = Environment.NewLine;

            Assert.Equal("de", module.GetReleaseNotes("de-DE"));
            // Release notes fall back to the en-EN note for any missing language, unlike the
            // display name.
            Assert.Equal("en" + nl + "a" + nl + "b c", module.GetReleaseNotes("fr-FR"));
            Assert.Equal("en" + nl + "a" + nl + "b c", module.GetReleaseNotes("en-US"));
            Assert.Equal("Apps schließen", module.GetPreCondition("de-DE"));
            Assert.Equal("close apps", module.GetPreCondition("fr-FR"));
            // A feed without preconditions gives null. Plain release notes with no localized set
            // are returned for any language, with their line break normalized.
            Assert.Null(new UpdateModule(UpdateModuleFeedTests.Feed()).GetPreCondition("de-DE"));
            Assert.Equal("plain" + nl + "notes", new UpdateModule(UpdateModuleFeedTests.Feed(Texts[5])).GetReleaseNotes("de-DE"));
        }

        /// <summary>
        /// A localized value is used when the request maps to the stored language. fr-FR maps to
        /// none, so plain values are used.
        /// </summary>
        [Theory]
        [InlineData("de-DE", "de-DE", "Name!", "Text!", "One!")]
        [InlineData("zh-TW", "zh-CHT", "Name!", "Text!", "One!")]
        [InlineData("en-EN", "en-US", "Name!", "Text!", "One!")]
        [InlineData("de-DE", "fr-FR", "Name", "Text", "One")]
        public void MarketingMaterialTakesLocalizedValuesElsePlainOnes(string stored, string requested, string name, string text, string bullet)
        {
            var module = new UpdateModule(UpdateModuleFeedTests.Feed(new XElement("AdditionalMarketingMaterial", Marketing(stored))));

            MarketingMaterial material = module.GetMarketingMaterial(requested);

            Assert.Equal(name, material.Name);
            Assert.Equal(text, material.Description);
            Assert.Equal(new[] { bullet, "Two" }, material.Bullets);
            // ToString writes the name, the description, then each bullet prefixed with "- ", each
            // on its own line ending in Environment.NewLine.
            Assert.Equal(string.Join(Environment.NewLine, name, text, "- " + bullet, "- Two", ""), material.ToString());
        }

        [Fact]
        public void MarketingMaterialWithoutLocalizedBlocksTakesPlainValues()
        {
            var module = new UpdateModule(UpdateModuleFeedTests.Feed(new XElement("AdditionalMarketingMaterial",
                "<DisplayName>Name</DisplayName><Description>Text</Description><BulletPoints><Bullet><Value>One</Value></Bullet></BulletPoints>")));

            MarketingMaterial material = module.GetMarketingMaterial("de-DE");

            Assert.Equal(string.Join(Environment.NewLine, "Name", "Text", "- One", ""), material?.ToString());
        }

        /// <summary>
        /// A malformed fragment and an empty string both give null. With a valid block,
        /// SupressReleaseNotes set to true also gives null and makes the release notes null.
        /// </summary>
        [Theory]
        [InlineData("<DisplayName>Name</DisplayName><Unclosed>", false)]
        [InlineData("", false)]
        [InlineData(null, true)]
        public void MarketingMaterialIsNullWhenMalformedMissingOrSuppressed(string stored, bool suppressed)
        {
            var module = new UpdateModule(UpdateModuleFeedTests.Feed(
                new XElement("AdditionalMarketingMaterial", stored ?? Marketing("de-DE")),
                new XElement("SupressReleaseNotes", suppressed)));

            Assert.Null(module.GetMarketingMaterial("de-DE"));
            Assert.Equal(suppressed, module.GetReleaseNotes("de-DE") == null);
        }

        [Fact]
        public void IconSourcesAndCacheByTheme()
        {
            // A unique theme keeps this cache folder apart from other runs, and the finally block
            // deletes it.
            string theme = "test-" + Guid.NewGuid().ToString("N");
            var update = new UpdateModule(UpdateModuleFeedTests.Feed(new XElement("IconSources",
                "<IconSource><Theme>" + theme + "</Theme><Url>http://localhost/icons/mouse.png?v=3</Url></IconSource>" +
                "<IconSource><Theme>light</Theme><Url>http://localhost/light.png</Url></IconSource>" +
                "<IconSource><Theme>nourl</Theme></IconSource>")));
            var installed = new InstalledModule(update.Name, update.ModuleVersion, update);

            // dynamic lets the same checks run against both UpdateModule and InstalledModule.
            foreach (var module in new dynamic[] { update, installed })
            {
                Assert.Equal("http://localhost/light.png", module.GetIconSource("light"));
                // A source with no Url returns null and is left out of the list of all sources.
                Assert.Null(module.GetIconSource("nourl"));
                Assert.Equal(new[] { theme, "light" }, ((List<IconSource>)module.GetAllIconSources()).Select(i => i.Theme));
                Assert.Null(module.GetIconCache(theme));
            }

            string folder = Path.Combine(update.IconsFolderPath, theme);
            Directory.CreateDirectory(folder);
            try
            {
                File.WriteAllText(Path.Combine(folder, "mouse.png"), "png");
                // Once a file exists in the theme's folder under IconsFolderPath, both types
                // return its full path.
                Assert.Equal(Path.Combine(folder, "mouse.png"), update.GetIconCache(theme));
                Assert.Equal(Path.Combine(folder, "mouse.png"), installed.GetIconCache(theme));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
