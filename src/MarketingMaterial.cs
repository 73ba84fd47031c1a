using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Ixtelin.Updater
{
	public class MarketingMaterial
	{
		// Reads additional marketing metadata from the additional marketing file.
		// The class holds the localized name, description and bullet points. If no value for the chosen language is 
		// found, the non-localized values from the same file are taken.

		private string m_languageKey;
		public List<string> Bullets { get; set; } = new List<string>();
		public string Name { get; set; }
		public string Description { get; set; }
		public MarketingMaterial(XDocument marketingDoc, string languagekey)
		{
			// Normalize before any lookup, because every comparison in GetLocalizedValue uses
			// m_languageKey.
			m_languageKey = NormalizeLanguageKey(languagekey);
			var marketingElement = marketingDoc.Element("AdditionalMarketingMaterial");

			PopulateName(marketingElement);
			PopulateDescription(marketingElement);
			PopulateBulletPoints(marketingElement);
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(Name);
			sb.AppendLine(Description);
			// Each bullet goes on its own line after a "- " prefix, following the name and
			// description lines.
			Bullets.ForEach(x => sb.AppendLine(string.Format("- {0}", x)));
			return sb.ToString();
		}

		/// <summary>
		/// Only "en-EN" and "zh-TW" are remapped; any other key, including null, passes through
		/// unchanged.
		/// </summary>
		private string NormalizeLanguageKey(string key)
		{
			switch (key)
			{
				case "en-EN": return "en-US";
				case "zh-TW": return "zh-CHT";
				default: return key;
			}
		}
		private void PopulateName(XElement marketingElement)
		{
			var displayName = (string)marketingElement.Element("DisplayName");
			Name = GetLocalizedValue(marketingElement.Element("DisplayNameLocalized")) ?? displayName;
		}

		private void PopulateDescription(XElement marketingElement)
		{
			var description = (string)marketingElement.Element("Description");
			Description = GetLocalizedValue(marketingElement.Element("DescriptionLocalized")) ?? description;
		}

		private void PopulateBulletPoints(XElement marketingElement)
		{
			// Requires a BulletPoints element; every child becomes one bullet, in document order,
			// even when its text is null.
			var bulletPoints = marketingElement.Element("BulletPoints").Elements();
			foreach(var bp in bulletPoints)
			{
				Bullets.Add(GetBulletPoint(bp));
			}
		}

		private string GetBulletPoint(XElement bpElement)
		{
			var bpString = (string)bpElement.Element("Value");
			return GetLocalizedValue(bpElement.Element("ValueLocalized")) ?? bpString;
		}

		/// <summary>
		/// Returns the first child whose normalized culture matches, so later duplicates for the
		/// same language are ignored.
		/// </summary>
		private string GetLocalizedValue(XElement valuesElement)
		{
			var localizedValues = valuesElement?.Elements() ?? Enumerable.Empty<XElement>();
			foreach (var locValue in localizedValues)
			{
				// Both sides go through NormalizeLanguageKey, so a file entry "zh-TW" matches a
				// requested "zh-CHT" and the reverse.
				if (NormalizeLanguageKey((string)locValue.Element("LanguageCultureName")) == m_languageKey)
				{
					return (string)locValue.Element("Value");
				}
			}
			// Null, also when the localized block is absent, tells the caller to use the
			// non-localized value, which may itself be null when that element is absent.
			return null;
		}
	}
}
