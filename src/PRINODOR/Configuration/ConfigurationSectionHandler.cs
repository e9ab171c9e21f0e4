using System;
using System.Xml;
using System.Configuration;

namespace PRINODOR.Configuration
{
	/// <summary>
    /// Handles deserialization of the configuration sections declared with type PRINODOR.Configuration.ConfigurationSection.
	/// </summary>
	public sealed class ConfigurationSectionHandler : IConfigurationSectionHandler
	{
		#region IConfigurationSectionHandler Members

		public object Create(object parent, object configContext, XmlNode section)
		{
			try
			{
				XmlElement rootElement = section as XmlElement;
                // Non-element nodes give null rather than a section.
                if (rootElement == null) return null; //ignore comments in config document
				else return new ConfigurationSection(rootElement);
			}
			catch(Exception e) 
			{
				throw new ConfigurationException("Failed to load configuration section.", e, section);
			}
		}

		#endregion
	}
}
