// Stands in for the maker's Configurator COM server, which can't be had: it reads the configuration
// XML file named by the CONFIGURATOR_XML environment variable (format in README.md).
using System;
using System.Collections;
using System.Xml;

namespace Configurator
{
	public class General
	{
	}

	public class Warranty
	{
	}

	public class Troubleshoot
	{
	}

	public class Maintain
	{
	}

	public class GetAssist
	{
	}

	public class Learn
	{
	}

	public class ConfiguratorClass
	{
		private XmlElement config;
		private bool noReload;
		private Warranty warranty;

		public ConfiguratorClass(bool flag)
		{
		}

		/// <summary>
		/// Reads the configuration file afresh, unless setNoReload was called
		/// </summary>
		public void loadXML()
		{
			if (noReload)
			{
				return;
			}
			XmlDocument doc = new XmlDocument();
			doc.Load(Environment.GetEnvironmentVariable("CONFIGURATOR_XML"));
			config = doc.DocumentElement;
		}

		public void setNoReload()
		{
			noReload = true;
		}

		/// <summary>
		/// Loads the warranty section of the loaded configuration
		/// </summary>
		public void callWarranty(string arguments)
		{
			warranty = section<Warranty>();
		}

		public General getGeneralProperties()
		{
			return section<General>();
		}

		public Warranty getWarrantyProperties()
		{
			return warranty;
		}

		public Troubleshoot getTroubleshootProperties()
		{
			return section<Troubleshoot>();
		}

		public Maintain getMaintainProperties()
		{
			return section<Maintain>();
		}

		public GetAssist getGetAssistProperties()
		{
			return section<GetAssist>();
		}

		public Learn getLearnProperties()
		{
			return section<Learn>();
		}

		public string getExecutablePath(string configID)
		{
			return value("Executable[@id='" + configID + "']/@path");
		}

		public string getExecutableName(string configID)
		{
			return value("Executable[@id='" + configID + "']/@name");
		}

		public string getExecutableArguments(string configID)
		{
			return value("Executable[@id='" + configID + "']/@arguments");
		}

		public string getLocalization(string name, string locale)
		{
			return value("Localization[@name='" + name + "' and @locale='" + locale + "']/@text");
		}

		public string getCurrentLocation()
		{
			return value("@location");
		}

		public ArrayList getContactServices()
		{
			return names("ContactService");
		}

		public ArrayList getWarrantyBoxServices()
		{
			return names("WarrantyBoxService");
		}

		public string loadDiscFilename(string service, string country)
		{
			return value("Disc[@service='" + service + "' and @country='" + country + "']/@file");
		}

		/// <summary>
		/// A section object when the configuration has an element of the section's name, else null
		/// </summary>
		private T section<T>() where T : class, new()
		{
			return config.SelectSingleNode(typeof(T).Name) == null ? null : new T();
		}

		private string value(string xpath)
		{
			XmlNode node = config.SelectSingleNode(xpath);
			return node == null ? null : node.Value;
		}

		private ArrayList names(string element)
		{
			ArrayList list = new ArrayList();
			foreach (XmlNode node in config.SelectNodes(element + "/@name"))
			{
				list.Add(node.Value);
			}
			return list;
		}
	}
}
