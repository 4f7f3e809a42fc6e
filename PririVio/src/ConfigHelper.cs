using Configurator;

namespace PririVio
{
	/// <summary>
	/// This class facilitates the configurator's class, which is COM, for use in .net
	/// </summary>
	public class ConfigHelper
	{
		private const int HELPFILE = 0;
		private const int HTTPFILE = 1;
		private const int EXECRESOURCE = 2;

		/// <summary>
		/// the general part of the config
		/// </summary>
		private Configurator.General general;
	
		/// <summary>
		/// warranty part of the config
		/// </summary>
		private Configurator.Warranty warranty;
	
		/// <summary>
		/// the trouble shoot properties of the config
		/// </summary>
		private Configurator.Troubleshoot troubleshoot;
	
		/// <summary>
		/// The maintenence part of the config
		/// </summary>
		private Configurator.Maintain maintain;

		/// <summary>
		/// Get assistance properties of the config
		/// </summary>
		private Configurator.GetAssist getAssist;
	
		/// <summary>
		/// The Learn tab properties of the config
		/// </summary>
		private Configurator.Learn learn;

		/// <summary>
		/// configurator class
		/// </summary>
		private Configurator.ConfiguratorClass cf;

		/// <summary>
		/// Stores an XML document
		/// </summary>
		private System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();

		/// <summary>
		/// constructor instantiates a configurator object, and gets the troubleshoot properties
		/// </summary>
		public ConfigHelper()
		{
			// Passing true to ConfiguratorClass and calling loadXML must come before any property
			// read; every getter below depends on the loaded configuration.
			cf = new ConfiguratorClass(true);
			cf.loadXML();
			
			// A null result is treated as a failed load, so the XML is loaded once more and the
			// read retried. Troubleshoot can still be null after the second attempt, and nothing
			// here checks for that.
			troubleshoot = cf.getTroubleshootProperties();
			if (troubleshoot == null) 
			{
				cf.loadXML();
				troubleshoot = cf.getTroubleshootProperties();
			}
		}

		/// <summary>
		/// constructor instantiates a configurator object, and gets the troubleshoot properties, as well as the warranty object
		/// </summary>
		public ConfigHelper(bool loadWarranty)
		{
			cf = new ConfiguratorClass(true);
			cf.loadXML();

			troubleshoot = cf.getTroubleshootProperties();
			if (troubleshoot == null) 
			{
				cf.loadXML();
				troubleshoot = cf.getTroubleshootProperties();
			}

			// callWarranty runs only when loadWarranty is true. It runs after troubleshoot is
			// read, so the retry above still uses its own loadXML.
			if (loadWarranty) 
			{
				cf.callWarranty("/a");
			}
			// setNoReload is called last, after the configuration and optional warranty data are
			// in place. The parameterless constructor never calls it.
			cf.setNoReload();
		}

		/// <summary>
		/// Returns the stored XML document
		/// </summary>
		public  System.Xml.XmlDocument getXML()
		{
			// Nothing in this class fills xmlDoc, so this returns the empty document created with
			// the field.
			return xmlDoc;
		}

		/// <summary>
		/// Gets the general part of the config tool
		/// </summary>
		public Configurator.General getGeneralProperties()
		{
			// At most three reads are attempted. The loop stops asking once a non-null result is
			// stored, and the result is cached for later calls. If all three fail it returns null,
			// and the next call tries three more times.
			for(int i = 0; i < 3; i++)
			{
				if (general == null) 
				{
					general = cf.getGeneralProperties();
				}
			}

			return general;
		}

		/// <summary>
		/// Gets the warranty part of the config tool
		/// </summary>
		public Configurator.Warranty getWarrantyProperties()
		{
			for(int i = 0; i < 3; i++)
			{
				if (warranty == null) 
				{
					warranty = cf.getWarrantyProperties();
				}
			}

			return warranty;
		}

		/// <summary>
		/// Gets the troubleshoot part of the config tool
		/// </summary>
		public Configurator.Troubleshoot getTroubleshootProperties()
		{
			// No retry here, since the constructor already loaded and retried this section. This
			// may return null.
			return troubleshoot;
		}

		/// <summary>
		/// Gets the maintenence part of the config tool
		/// </summary>
		public Configurator.Maintain getMaintainProperties()
		{
			for(int i = 0; i < 3; i++)
			{
				if (maintain == null) 
				{
					maintain = cf.getMaintainProperties();
				}
			}

			return maintain;
		}

		/// <summary>
		/// Gets the getassist part of the config tool
		/// </summary>
		public Configurator.GetAssist getGetAssistProperties()
		{
			for(int i = 0; i < 3; i++)
			{
				if (getAssist == null) 
				{
					getAssist = cf.getGetAssistProperties();
				}
			}

			return getAssist;
		}

		/// <summary>
		/// Gets the learn part of the config tool
		/// </summary>
		public Configurator.Learn getLearnProperties()
		{
			for(int i = 0; i < 3; i++)
			{
				if (learn == null) 
				{
					learn = cf.getLearnProperties();
				}
			}

			return learn;
		}

		/// <summary>
		/// Gets the path an executable file is pointed to, based on a configID
		/// </summary>
		/// <param name="path">The configID</param>
		/// <returns>A file path</returns>
		public string getExecutablePath(string path)
		{
			// These wrappers pass the configID straight to the COM object. Null or unknown IDs are
			// handled, or not, by the configurator.
			return cf.getExecutablePath(path);
		}

		/// <summary>
		/// Gets the name of an executable file, based on the configID
		/// </summary>
		/// <param name="command">The configID</param>
		/// <returns>The name of an exe</returns>
		public string getExecutableName(string command)
		{
			return cf.getExecutableName(command);
		}

		/// <summary>
		/// Gets the arguments for a specific configID 
		/// </summary>
		/// <param name="command">The configID</param>
		/// <returns>The arguments of a ConfigID</returns>
		public string getExecutableArguments(string command)
		{
			return cf.getExecutableArguments(command);
		}

		/// <summary>
		/// Gets a localized version of a property name
		/// </summary>
		/// <param name="name">A property name</param>
		/// <param name="locale">The locale</param>
		/// <returns>The localized version of the property</returns>
		public string getLocalization(string name, string locale)
		{
			return cf.getLocalization(name, locale);
		}

		/// <summary>
		/// Returns the current location
		/// </summary>
		public string getCurrentLocation()
		{
			return cf.getCurrentLocation();
		}
	}
}
