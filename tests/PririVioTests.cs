using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PririVio;
using Xunit;

namespace Tests
{
	[Collection("Env")]
	public class PririVioTests
	{
		private const string Sections = "<General/><Warranty/><Troubleshoot/><Maintain/><GetAssist/><Learn/>";

		// Points the Configurator replacement at a configuration file holding these entries
		private static void UseConfig(string entries)
		{
			string path = Path.Combine(Path.GetTempPath(), "PririVioTests.xml");
			File.WriteAllText(path, "<Configurator location=\"France\">" + entries + "</Configurator>");
			Environment.SetEnvironmentVariable("CONFIGURATOR_XML", path);
		}

		// Points the replacement at a URL that serves these configurations in turn, one a load
		private static void ServeConfigs(params string[] entries)
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
			probe.Stop();
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(url);
			listener.Start();
			Thread server = new Thread(() =>
			{
				foreach (string entry in entries)
				{
					HttpListenerResponse response = listener.GetContext().Response;
					byte[] body = Encoding.UTF8.GetBytes("<Configurator>" + entry + "</Configurator>");
					response.ContentLength64 = body.Length;
					response.OutputStream.Write(body, 0, body.Length);
					response.Close();
				}
				listener.Close();
			});
			server.IsBackground = true;
			server.Start();
			Environment.SetEnvironmentVariable("CONFIGURATOR_XML", url + "config.xml");
		}

		[Fact]
		public void ConfigHelperHandsBackTheSectionsOfTheConfiguration()
		{
			UseConfig(Sections);
			ConfigHelper helper = new ConfigHelper();
			Assert.NotNull(helper.getGeneralProperties());
			Assert.NotNull(helper.getTroubleshootProperties());
			Assert.NotNull(helper.getMaintainProperties());
			Assert.NotNull(helper.getGetAssistProperties());
			Assert.NotNull(helper.getLearnProperties());
			Assert.Null(helper.getWarrantyProperties());

			// Troubleshoot missing at first: the load is retried and finds it
			ServeConfigs("<General/>", Sections);
			Assert.NotNull(new ConfigHelper().getTroubleshootProperties());

			// Troubleshoot missing from the file: the retry finds none either
			UseConfig("<General/><Learn/>");
			helper = new ConfigHelper();
			Assert.Null(helper.getTroubleshootProperties());
			Assert.Null(helper.getMaintainProperties());
			Assert.NotNull(helper.getGeneralProperties());
			Assert.NotNull(helper.getLearnProperties());
		}

		[Fact]
		public void ConfigHelperLooksUpExecutablesLocalizationsAndLocation()
		{
			UseConfig(Sections
				+ "<Executable id=\"DiskCheck\" path=\"C:\\Windows\\System32\" name=\"chkdsk.exe\" arguments=\"C: /f\"/>"
				+ "<Localization name=\"Troubleshoot\" locale=\"fr-FR\" text=\"Dépannage\"/>");
			ConfigHelper helper = new ConfigHelper();
			Assert.Equal("C:\\Windows\\System32", helper.getExecutablePath("DiskCheck"));
			Assert.Equal("chkdsk.exe", helper.getExecutableName("DiskCheck"));
			Assert.Equal("C: /f", helper.getExecutableArguments("DiskCheck"));
			Assert.Null(helper.getExecutableName("Defrag"));
			Assert.Equal("Dépannage", helper.getLocalization("Troubleshoot", "fr-FR"));
			Assert.Null(helper.getLocalization("Troubleshoot", "de-DE"));
			Assert.Equal("France", helper.getCurrentLocation());
		}

		[Fact]
		public void ConfigHelperLoadsTheWarrantyOnlyWhenAsked()
		{
			UseConfig(Sections);
			Assert.NotNull(new ConfigHelper(true).getWarrantyProperties());
			Assert.Null(new ConfigHelper(false).getWarrantyProperties());
		}

		[Fact]
		public void ContactHelperListsTheContactAndWarrantyBoxServices()
		{
			UseConfig(Sections + "<ContactService name=\"Phone\"/><ContactService name=\"Chat\"/>"
				+ "<WarrantyBoxService name=\"Extended warranty\"/>");
			ContactHelper helper = new ContactHelper();
			Assert.Equal(new object[] { "Phone", "Chat" }, helper.getContactServices().ToArray());
			Assert.Equal(new object[] { "Extended warranty" }, helper.getWarrantyBoxServices().ToArray());
		}

		[Fact]
		public void ContactHelperFindsTheDiscFileForAServiceAndCountry()
		{
			UseConfig(Sections + "<Disc service=\"Recovery\" country=\"France\" file=\"recovery_fr.iso\"/>"
				+ "<Disc service=\"Recovery\" country=\"Germany\" file=\"recovery_de.iso\"/>");
			ContactHelper helper = new ContactHelper();
			Assert.Equal("recovery_de.iso", helper.loadDiscFilename("Recovery", "Germany"));
			Assert.Null(helper.loadDiscFilename("Recovery", "Spain"));
		}
	}
}
