using ChpCASLOfficial;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Xml;

namespace evvaFen
{
	/// <summary>
	/// Sends desktop toasts, progress bars and multi-icon displays after schema validation and
	/// policy checks, through either the legacy COM toaster or the helper executable.
	/// </summary>
	public class ChpCaslToaster : IhpCaslToaster
	{
		/// <summary>
		/// The CASL library is initialised once per type, before any instance or its logging is
		/// used.
		/// </summary>
		static ChpCaslToaster()
		{
			ChpCASL.InitializeCASL();
		}

		// This flag indicates whether or not to use the new CASL
		// notification or the legacy toaster.
		private bool UseLegacy
		{
			get
			{
				bool ReturnVal = false;
				// The legacy COM toaster is used whenever the helper executable is missing,
				// regardless of policy; otherwise a machine policy ToasterNotificationType of 1
				// forces it.
				if (false == File.Exists(CaslNotificationPath))
					ReturnVal = true;
				else
				{
					if (globalPolicy.ToasterNotificationType == 1)
						ReturnVal = true;
				}
				return ReturnVal;
			}
		}

		//-------------------------
		// Check if the toaster is enabled in the registry.   A support application has a toggle switch and
		// that switch sets this registry key.  We need to honor that however we can't look at this
		// key in multi-user environments.
		private bool LegacyToasterEnabled
		{
			get
			{
				bool ReturnVal = true;
				try
				{
					RegistryKey myReg = null;
					// A missing key or value leaves ReturnVal true, so the toaster is enabled
					// unless the switch is explicitly 0.
					myReg = Registry.CurrentUser.OpenSubKey(@"Software\MellaDor\HPQToaster");
					if (myReg != null)
					{
						Object myVal = myReg.GetValue(@"ToasterState");
						myReg.Close();
						if (myVal != null)
						{
							// The value is cast straight to int, so it must be a DWORD; any other
							// type throws, the catch swallows it and the toaster stays enabled.
							int val = (int)myVal;
							if (val == 0)
								ReturnVal = false;
						}
					}
				}
#pragma warning disable RECS0022 // A catch clause that catches System.Exception and has an empty body
				catch
#pragma warning restore RECS0022 // A catch clause that catches System.Exception and has an empty body
				{ }
				return ReturnVal;
			}
		}

		private bool NotificationEnabled
		{
			get
			{
				// All three checks must pass: machine policy, user policy and the per-user
				// registry switch each can turn notifications off, and none can turn them back on.
				bool ReturnVal = true;

				//-------------------------
				// If the machine policy is set to not show the toaster, disable it
				if (globalPolicy.AllowToasterNotification == false)
					ReturnVal = false;

				//-------------------------
				// If the user policy is set to not show the toaster, disable it
				if (currentPolicy.AllowToasterNotification == false)
					ReturnVal = false;

				//-------------------------
				// If our registry key is set to disable the toaster, disable it
				if (LegacyToasterEnabled == false)
					ReturnVal = false;

				return ReturnVal;
			}
		}

		//-------------------------
		// If we legacy notification can be used (see UseLegacy) then this is called
		private enReturnCode LegacySendDesktopNotification(ref UInt32 uiIdentity, string sIconPath, string sTitle, string sText, string sPath, string sParameters)
		{
			enReturnCode ReturnVal = enReturnCode.e_OK;
			// The icon file must exist for the legacy toaster; the launch path is optional, but if
			// given it must exist too.
			if (false == File.Exists(sIconPath))
				ReturnVal = enReturnCode.e_INVALID_PARAMETER;

			if (!String.IsNullOrEmpty(sPath) && false == File.Exists(sPath))
				ReturnVal = enReturnCode.e_INVALID_PARAMETER;

			if (enReturnCode.e_OK == ReturnVal)
			{
				try
				{
					HPQTOASTERLib.Toaster myToaster = null;
					myToaster = new HPQTOASTERLib.ToasterClass();
					if (null != myToaster)
					{
						string escapedPath = null;
						if (!String.IsNullOrEmpty(sPath))
						{
							// The executable path is quoted so a path containing spaces stays one
							// token, and parameters are appended after it as one command line.
							escapedPath = "\"" + sPath + "\"";
							if (!String.IsNullOrEmpty(sParameters))
							{
								escapedPath = escapedPath + " " + sParameters;
							}
						}
						HPQTOASTERLib.IToaster myIToaster = (HPQTOASTERLib.IToaster)myToaster;
						// 3000 is passed as the first argument of the display call for the desktop
						// toast; the same value is used for the multi-icon window.
						myIToaster.HPQDisplayToasterWindow(3000, sTitle, sText, escapedPath,
						 sIconPath, escapedPath, 0, 0, out uiIdentity, 0);
					}
					else
					{
						ChpCASL.Log.ErrorMessage(GetType().ToString(), @"LegacySendDesktopNotification", @"Unable to instantiate IToaster class");
						ReturnVal = enReturnCode.e_NULL_VALUE;
					}

				}
				catch (Exception e)
				{
					ChpCASL.Log.ErrorMessage(GetType().ToString(), @"LegacySendDesktopNotification", e.Message);
					ReturnVal = enReturnCode.e_GENERAL_EXCEPTION;

				}
			}

			return ReturnVal;
		}

		private enReturnCode LegacySendProgressBar(ref UInt32 uiIdentity, UInt32 Percentage, string LeftIconPath, string RightIconPath)
		{
			enReturnCode ReturnVal = enReturnCode.e_OK;
			try
			{
				HPQTOASTERLib.ProgressBar myProgressBar = null;
				myProgressBar = new HPQTOASTERLib.ProgressBarClass();
				if (null != myProgressBar)
				{
					HPQTOASTERLib.IProgressBar myIProgressBar = (HPQTOASTERLib.IProgressBar)myProgressBar;
					myIProgressBar.HPQOnScreenDisplay((int)Percentage, LeftIconPath, RightIconPath, out uiIdentity);
				}
				else
				{
					ChpCASL.Log.ErrorMessage(GetType().ToString(), @"LegacySendProgressBar", @"Unable to instantiate IProgressBar class");
					ReturnVal = enReturnCode.e_NULL_VALUE;
				}
			}
			catch (Exception e)
			{
				ChpCASL.Log.ErrorMessage(GetType().ToString(), @"LegacySendProgressBar", e.Message);
				ReturnVal = enReturnCode.e_GENERAL_EXCEPTION;
			}
			return ReturnVal;
		}

		private enReturnCode LegacySendMultiIcon(ref UInt32 uiIdentity, string LeftIconPath, string MiddleIconPath, string RightIconPath)
		{
			enReturnCode ReturnVal = enReturnCode.e_OK;
			// All three icons must exist for the legacy multi-icon window, so a request with fewer
			// than three icons fails here with e_INVALID_PARAMETER.
			if (false == File.Exists(LeftIconPath) ||
				false == File.Exists(MiddleIconPath) ||
				false == File.Exists(RightIconPath)
				)
				ReturnVal = enReturnCode.e_INVALID_PARAMETER;

			if (enReturnCode.e_OK == ReturnVal)
			{
				try
				{
					HPQTOASTERLib.MultipleIconToaster MultiIcon = null;
					MultiIcon = new HPQTOASTERLib.MultipleIconToasterClass();
					if (null != MultiIcon)
					{
						HPQTOASTERLib.IMultipleIconToaster myMultiIcon = (HPQTOASTERLib.IMultipleIconToaster)MultiIcon;
						myMultiIcon.HPQDisplayMultipleIconToasterWindow(
						3000,
						LeftIconPath,
						 null,
						 MiddleIconPath,
						 null,
						 RightIconPath,
						 null,
						out uiIdentity,
						 1);
					}
					else
					{
						ChpCASL.Log.ErrorMessage(GetType().ToString(), @"LegacySendMultiIcon", @"Unable to instantiate IMultipleIconToaster class");
						ReturnVal = enReturnCode.e_NULL_VALUE;
					}

				}
				catch (Exception e)
				{
					ChpCASL.Log.ErrorMessage(GetType().ToString(), "LegacySendMultiIcon", e.Message);
					ReturnVal = enReturnCode.e_GENERAL_EXCEPTION;
				}
			}

			return ReturnVal;
		}

		#region CASL
		//-------------------------
		// We used to find this path directly--now we use an environment variable to find it.
		// we used to Identify a process by "Wow6432Node" but WOW 64 is no loger required to exist.
		// the new policy statement from MS is to test this a different way.  It appears that in the
		// future, they change this from 86 to something else now that intel has raised the bar.
		private static string ProgramFilesx86
		{
			get
			{
				// A 64-bit process (IntPtr.Size 8) or a 32-bit process on a 64-bit OS
				// (PROCESSOR_ARCHITEW6432 set) both need the x86 Program Files folder; only a
				// 32-bit process on a 32-bit OS uses ProgramFiles.
				if ((8 == IntPtr.Size) || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
				{
					return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
				}
				return Environment.GetEnvironmentVariable("ProgramFiles");
			}
		}

		//-------------------------
		// This points to the path of the CASL Notification executable
		private string CaslNotificationPath
		{
			get
			{
				// The helper is expected under the shared folder of the 32-bit Program Files
				// directory; UseLegacy checks this exact path to choose the sender.
				return ProgramFilesx86 + @"\MellaDor\Shared\evvaFenNotification.exe";
			}
		}

		//-------------------------
		// Given a "command" string, send it to the CASL Notification executable
		private enReturnCode CaslSendNotification(string sParameter)
		{
			enReturnCode ReturnVal = enReturnCode.e_OK;
			// new method for sending a message
			if (false == evvaFenNotification.Send(sParameter))
			{
				// send notification to the other process
				try
				{
					// The whole XML command is wrapped in double quotes so the helper receives it
					// as a single command-line argument even though it contains spaces.
					sParameter = "\"" + sParameter + "\"";
					Process CaslNotificationProc = new Process();
					CaslNotificationProc.StartInfo.FileName = CaslNotificationPath;
					CaslNotificationProc.StartInfo.Arguments = sParameter;
					CaslNotificationProc.Start();
					CaslNotificationProc.Dispose();
				}
#pragma warning disable RECS0022 // A catch clause that catches System.Exception and has an empty body
				catch
#pragma warning restore RECS0022 // A catch clause that catches System.Exception and has an empty body
				{ 
					// Any failure to start the helper, such as the executable being absent, is
					// reported only as e_GENERAL_EXCEPTION.
					ReturnVal = enReturnCode.e_GENERAL_EXCEPTION;
				}
			}
			return ReturnVal;
		}

		//-------------------------
		// If given a raw string of XML, this will return the content escaped with the appropriate XML tags in place.
		private string MakeSafe(string str)
		{
			string ReturnVal = str;
			try
			{
				// SecurityElement.Escape turns characters such as <, >, & and quotes into
				// entities, so that text or paths cannot break the hand-built XML tags around
				// them; if escaping throws, the raw string is returned unchanged.
				ReturnVal = SecurityElement.Escape(str);
			}
#pragma warning disable RECS0022 // A catch clause that catches System.Exception and has an empty body
			catch
#pragma warning restore RECS0022 // A catch clause that catches System.Exception and has an empty body
			{ }
			return ReturnVal;
		}

		//-------------------------
		// Given the proper information, CASL Notification will attempt to build a desktop notification
		private enReturnCode CaslSendDesktopNotification(ref UInt32 uiIdentity, string sIconPath, string sTitle, string sText, string sPath, string sParameters)
		{
			enReturnCode ReturnVal = enReturnCode.e_OK;

			// generate a pseudo random ID -
			// if we want this to persist between multiple calls (e.g. when a User dismisses a toaster window and
			// a different process wants to send a message to that same target) then we need a mechanism by which a
			// program can query for a notification ID but that is done at a different level than here.
			Random randgen = new Random();
			// An identity of 0 means the caller has none yet, so a new one is drawn and handed
			// back through the ref parameter; a non-zero identity is kept so a later call can
			// target the same notification.
			if (uiIdentity == 0)
				uiIdentity = (UInt32)randgen.Next();

			// test that the provided path exists
			if (!String.IsNullOrEmpty(sPath) && false == File.Exists(sPath))
				ReturnVal = enReturnCode.e_INVALID_PARAMETER;

			if (enReturnCode.e_OK == ReturnVal)
			{
				try
				{
					string myTitle = "";
					// Empty values produce no element at all, so the helper sees only the tags
					// that carry data; the ID element is always present.
					if (sTitle != "")
						myTitle = "<Title>" + MakeSafe(sTitle) + "</Title>";

					string myText = "";
					if (sText != "")
						myText = "<Text>" + MakeSafe(sText) + "</Text>";

					string myIconPath = "";
					if (sIconPath != "")
						myIconPath = "<IconPath>" + MakeSafe(sIconPath) + "</IconPath>";

					string myID = "<ID>" + uiIdentity.ToString() + "</ID>";

					string myPath = "";
					if (!String.IsNullOrEmpty(sPath))
						myPath = "<Path>" + MakeSafe(sPath) + "</Path>";

					string myParameters = "";
					if (!String.IsNullOrEmpty(sParameters))
						myParameters = "<Parameters>" + MakeSafe(sParameters) + "</Parameters>";

					string myToast = myTitle + myText + myIconPath + myID + myPath + myParameters;
					string XmlCommand = @"<hpNotification><Toast>" + myToast + "</Toast></hpNotification>";
					// send the command to the alternate process
					try
					{
						// Quoting keeps the XML as one argument to the helper process; this path
						// starts the helper directly rather than going through
						// evvaFen.Notification.Send first.
						XmlCommand = "\"" + XmlCommand + "\"";
						Process CaslNotificationProc = new Process();
						CaslNotificationProc.StartInfo.FileName = CaslNotificationPath;
						CaslNotificationProc.StartInfo.Arguments = XmlCommand;
						CaslNotificationProc.Start();
						CaslNotificationProc.Dispose();
					}
#pragma warning disable RECS0022 // A catch clause that catches System.Exception and has an empty body
					catch
#pragma warning restore RECS0022 // A catch clause that catches System.Exception and has an empty body
					{
						ReturnVal = enReturnCode.e_GENERAL_EXCEPTION;
					}
				}
				catch (Exception e)
				{
					ChpCASL.Log.ErrorMessage(GetType().ToString(), "CaslSendDesktopNotification", e.Message);
					ReturnVal = enReturnCode.e_GENERAL_EXCEPTION;
				}
			}
			return ReturnVal;
		}

		//-------------------------
		// Build a progress bar from the specified inputs
		private enReturnCode CaslSendProgressBar(ref UInt32 uiIdentity, UInt32 Percentage, string LeftIconPath, string RightIconPath)
		{
			enReturnCode ReturnVal = enReturnCode.e_OK;
			try
			{
				string ProgressPercent = "";
				// Percentage is written as-is; no range check happens here, so any value that
				// passed schema validation reaches the helper.
				ProgressPercent = "<Percentage>" + Percentage + "</Percentage>";

				string ProgressLeftIconPath = "";
				if (!String.IsNullOrEmpty(LeftIconPath))
					ProgressLeftIconPath = "<LeftIconPath>" + MakeSafe(LeftIconPath) + "</LeftIconPath>";

				string ProgressRightIconPath = "";
				if (!String.IsNullOrEmpty(RightIconPath))
					ProgressRightIconPath = "<RightIconPath>" + MakeSafe(RightIconPath) + "</RightIconPath>";

				string ProgressBar = "<ProgressBar>" + ProgressPercent + ProgressLeftIconPath + ProgressRightIconPath + "</ProgressBar>";

				string XmlCommand = "<hpNotification>" + ProgressBar + "</hpNotification>";
				ReturnVal = CaslSendNotification(XmlCommand);
			}
			catch (Exception e)
			{
				ChpCASL.Log.ErrorMessage(GetType().ToString(), "CaslSendProgressBar", e.Message);
				ReturnVal = enReturnCode.e_GENERAL_EXCEPTION;
			}
			return ReturnVal;
		}

		//-------------------------
		// Build a multi-icon display from the speficied inputs
		private enReturnCode CaslSendMultiIcon(ref UInt32 uiIdentity, string LeftIconPath, string MiddleIconPath, string RightIconPath)
		{
			enReturnCode ReturnVal = enReturnCode.e_OK;

			if (enReturnCode.e_OK == ReturnVal)
			{
				try
				{
					// generate a pseudo random ID -
					// if we want this to persist between multiple calls (e.g. when a User dismisses a toaster window and
					// a different process wants to send a message to that same target) then we need a mechanism by which a
					// program can query for a notification ID but that is done at a different level than here.
					Random randgen = new Random();
					// Same rule as the desktop toast: 0 asks for a new identity, which is returned
					// to the caller through ref.
					if (uiIdentity == 0)
						uiIdentity = (UInt32)randgen.Next();

					string myLeftIconPath = "";
					if (!String.IsNullOrEmpty(LeftIconPath))
						myLeftIconPath = "<LeftIconPath>" + MakeSafe(LeftIconPath) + "</LeftIconPath>";

					string myMiddleIconPath = "";
					if (!String.IsNullOrEmpty(MiddleIconPath))
						myMiddleIconPath = "<MiddleIconPath>" + MakeSafe(MiddleIconPath) + "</MiddleIconPath>";

					string myRightIconpath = "";
					if (!String.IsNullOrEmpty(RightIconPath))
						myRightIconpath = "<RightIconPath>" + MakeSafe(RightIconPath) + "</RightIconPath>";

					string myID = "<ID>" + uiIdentity.ToString() + "</ID>";

					string MyMultiIcon = myID + myLeftIconPath + myMiddleIconPath + myRightIconpath;
					string XmlCommand = @"<hpNotification><MultiIcon>" + MyMultiIcon + "</MultiIcon></hpNotification>";

					ReturnVal = CaslSendNotification(XmlCommand);
				}
				catch (Exception e)
				{
					ChpCASL.Log.ErrorMessage(GetType().ToString(), "CaslSendMultiIcon", e.Message);
					ReturnVal = enReturnCode.e_GENERAL_EXCEPTION;
				}
			}

			return ReturnVal;
		}
		#endregion


		public enReturnCode SendDesktopNotification(ref UInt32 uiIdentity, XmlDocument xDocIn)
		{
			ChpCASL.Log.TraceInMessage(GetType().ToString(), "SendDesktopNotification", "Started [uiIdentity:" + uiIdentity.ToString() + "]");
			enReturnCode ReturnVal = enReturnCode.e_OK;
			if (null == xDocIn)
			{
				ChpCASL.Log.ErrorMessage(GetType().ToString(), @"SendDesktopNotification", "xDocIn is null");
				ReturnVal = enReturnCode.e_INVALID_COMMAND;
			}

			if (enReturnCode.e_OK == ReturnVal)
			{
				// Test that XML is valid
				// This section of XML is used to validate the incoming XmlDoc against the client-specific schema
				try
				{
					// The request is logged inside a CDATA section so its markup does not mix with
					// the log's own XML.
					string xmlStringForDebug = "<![CDATA[" + xDocIn.OuterXml + "]]>";
					ChpCASL.Log.InformationMessage(GetType().ToString(), @"SendDesktopNotification", xmlStringForDebug);
					CXmlTools myXmlTools = new CXmlTools();
					// Only the inner XML is checked against the embedded schema; a validation
					// error code or an exception from the validator both stop the request before
					// any data is read.
					ReturnVal = myXmlTools.Validate(xDocIn.InnerXml, Properties.Resources.evvaFen);
				}
				catch
				{
					ReturnVal = enReturnCode.e_INVALID_XML;
				}
			}

			if (enReturnCode.e_OK == ReturnVal)
			{
				CXmlEdit Xin = new CXmlEdit(xDocIn);
				// Missing elements are read through CXmlEdit; the values pass on to whichever
				// sender is chosen below.
				string sTitle = Xin.GetString(@"/SendWindowNotificationInput/Input/Data/Title");
				string sText = Xin.GetString(@"/SendWindowNotificationInput/Input/Data/Text");
				string sIconPath = Xin.GetString(@"/SendWindowNotificationInput/Input/Data/Icon");
				string sPath = Xin.GetString(@"/SendWindowNotificationInput/Input/Data/Path");
				string sParameters = Xin.GetString(@"/SendWindowNotificationInput/Input/Data/Parameters");

				// When policy disables notifications nothing is shown, yet the method still
				// returns e_OK.
				if (true == NotificationEnabled)
				{
					if (true == UseLegacy)
					{
						ReturnVal = LegacySendDesktopNotification(ref uiIdentity, sIconPath, sTitle, sText, sPath, sParameters);
					}
					else
					{
						ReturnVal = CaslSendDesktopNotification(ref uiIdentity, sIconPath, sTitle, sText, sPath, sParameters);
					}
				}
			}
			ChpCASL.Log.TraceOutMessage(GetType().ToString(), @"SendDesktopNotification", "Completed with: " + ReturnVal.ToString());
			return ReturnVal;
		}

		public enReturnCode SendProgressBar(ref UInt32 uiIdentity, XmlDocument xDocIn)
		{
			ChpCASL.Log.TraceInMessage(GetType().ToString(), "SendProgressBar", "Started [uiIdentity:" + uiIdentity.ToString() + "]");
			enReturnCode ReturnVal = enReturnCode.e_OK;
			if (null == xDocIn)
				ReturnVal = enReturnCode.e_INVALID_COMMAND;

			if (enReturnCode.e_OK == ReturnVal)
			{
				// Test that XML is valid
				try
				{
					string xmlStringForDebug = "<![CDATA[" + xDocIn.OuterXml + "]]>";
					ChpCASL.Log.InformationMessage(GetType().ToString(), @"SendProgressBar", xmlStringForDebug);
					CXmlTools myXmlTools = new CXmlTools();
					ReturnVal = myXmlTools.Validate(xDocIn.InnerXml, Properties.Resources.evvaFen);

				}
				catch (Exception)
				{
					ReturnVal = enReturnCode.e_INVALID_XML;
				}

			}

			if (enReturnCode.e_OK == ReturnVal)
			{
				CXmlEdit Xin = new CXmlEdit(xDocIn);
				UInt32 uiPercentage = Xin.GetUInt32(@"/SendProgressBarInput/Input/Data/Percentage");
				string[] myIcons = Xin.GetStrings(@"/SendProgressBarInput/Input/Data/Icon");
				string sLeftIcon = null;
				string sRightIcon = null;
				// The first Icon element is the left icon and the second the right; extra icons
				// are ignored and missing ones stay null.
				if (myIcons.Length > 0)
					sLeftIcon = myIcons[0];
				if (myIcons.Length > 1)
					sRightIcon = myIcons[1];

				// check Policy
				if (true == NotificationEnabled)
				{
					if (true == UseLegacy)
					{
						ReturnVal = LegacySendProgressBar(ref uiIdentity, uiPercentage, sLeftIcon, sRightIcon);
					}
					else
					{
						ReturnVal = CaslSendProgressBar(ref uiIdentity, uiPercentage, sLeftIcon, sRightIcon);
					}
				}
			}
			ChpCASL.Log.TraceOutMessage(GetType().ToString(), @"SendProgressBar", "Completed with: " + ReturnVal.ToString());
			return ReturnVal;
		}

		public enReturnCode SendMultiIcon(ref UInt32 uiIdentity, XmlDocument xDocIn)
		{
			ChpCASL.Log.TraceInMessage(GetType().ToString(), "SendMultiIcon", "Started [uiIdentity:" + uiIdentity.ToString() + "]");
			enReturnCode ReturnVal = enReturnCode.e_OK;
			if (null == xDocIn)
				ReturnVal = enReturnCode.e_INVALID_COMMAND;

			if (enReturnCode.e_OK == ReturnVal)
			{
				// Test that XML is valid
				try
				{
					string xmlStringForDebug = "<![CDATA[" + xDocIn.OuterXml + "]]>";
					ChpCASL.Log.InformationMessage(GetType().ToString(), @"SendMultiIcon", xmlStringForDebug);
					CXmlTools myXmlTools = new CXmlTools();
					ReturnVal = myXmlTools.Validate(xDocIn.InnerXml, Properties.Resources.evvaFen);

				}
				catch (Exception)
				{
					ReturnVal = enReturnCode.e_INVALID_XML;
				}
			}

			if (enReturnCode.e_OK == ReturnVal)
			{
				CXmlEdit Xin = new CXmlEdit(xDocIn);
				string[] myIcons = Xin.GetStrings(@"/SendMultiIconInput/Input/Data/Icon");
				string sLeftIcon = null;
				string sMiddleIcon = null;
				string sRightIcon = null;
				// Icons are assigned by position: first left, second middle, third right; fewer
				// than three leaves the rest null.
				if (myIcons.Length > 0)
					sLeftIcon = myIcons[0];
				if (myIcons.Length > 1)
					sMiddleIcon = myIcons[1];
				if (myIcons.Length > 2)
					sRightIcon = myIcons[2];

				// check Policy
				if (true == NotificationEnabled)
				{
					if (true == UseLegacy)
					{
						ReturnVal = LegacySendMultiIcon(ref uiIdentity, sLeftIcon, sMiddleIcon, sRightIcon);
					}
					else
					{
						ReturnVal = CaslSendMultiIcon(ref uiIdentity, sLeftIcon, sMiddleIcon, sRightIcon);
					}
				}
			}
			ChpCASL.Log.TraceOutMessage(GetType().ToString(), @"SendMultiIcon", "Completed with: " + ReturnVal.ToString());
			return ReturnVal;
		}

		/// <summary>
		/// Both policies read the same embedded policy resource, one at machine scope and one for
		/// the current user.
		/// </summary>
		private CaslPolicy globalPolicy = new CaslPolicy(GenericPolicy.Policy.enPolicyType.Global, Properties.Resources.PolicyToaster);
		private CaslPolicy currentPolicy = new CaslPolicy(GenericPolicy.Policy.enPolicyType.Current, Properties.Resources.PolicyToaster);
	}
}
