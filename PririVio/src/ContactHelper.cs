using System;
using System.Collections;
using Configurator;

namespace PririVio
{
	/// <summary>
	/// This class facilitates the configurator's class, which is COM, for use in .net
	/// </summary>
	public class ContactHelper
	{
		/// <summary>
		/// Configurator class
		/// </summary>
		private Configurator.ConfiguratorClass helper;

		/// <summary>
		/// The troubleshoot properties
		/// </summary>
		private Configurator.Troubleshoot troubleshoot;

		/// <summary>
		/// The contact services
		/// </summary>
		private ArrayList serviceProperties = new ArrayList();

		/// <summary>
		/// A string representing the location country name
		/// </summary>
		private string currentLocation = "";

		/// <summary>
		/// Constructor for the ContactHelper class
		/// </summary>
		public ContactHelper()
		{
			// This helper keeps its own ConfiguratorClass instance and loads the XML separately
			// from any ConfigHelper.
			helper = new ConfiguratorClass(true);
			helper.loadXML();

			troubleshoot = helper.getTroubleshootProperties();
			
			// A null troubleshoot section is taken as a failed load, so the XML is reloaded once.
			// The value is kept only for this check and is not used later in this class.
			if (troubleshoot == null) 
			{
				helper.loadXML();
				troubleshoot = helper.getTroubleshootProperties();
			}
			// setNoReload is called after loading so later service lookups use the configuration
			// already loaded.
			helper.setNoReload();
		}

		/// <summary>
        /// Return the contact services
        /// </summary>
		public ArrayList getContactServices()
		{
			// This returns the configurator's list directly. serviceProperties is not filled or
			// returned here.
			return helper.getContactServices();
		}

		/// <summary>
        /// Return the warranty services
        /// </summary>
		public ArrayList getWarrantyBoxServices()
		{
			return helper.getWarrantyBoxServices();
		}

        /// <summary>
        /// Return the location of a file for a specific service
        /// </summary>
        /// <param name="serviceName">The service to search for</param>
		/// <param name="countryName">The country the file is needed for</param>
		/// <returns>The file name</returns>
		public String loadDiscFilename(string serviceName, string countryName) 
		{	
			return helper.loadDiscFilename(serviceName, countryName);
		}
	}
}
