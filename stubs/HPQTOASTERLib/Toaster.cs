// Stand-in for HPQTOASTERLib, the desktop toaster (a COM server that draws notification windows).
// Each display appends what it would show, one line, to the file named by HPQ_TOASTER_LOG, and hands back a new identity.
using System;
using System.IO;
using System.Threading;

namespace HPQTOASTERLib
{
    public interface IToaster
    {
        void HPQDisplayToasterWindow(int iDisplayTime, string sTitle, string sText, string sTextCommand, string sIconPath,
            string sIconCommand, int iArg1, int iArg2, out uint uiIdentity, int iArg3);
    }

    public interface IProgressBar
    {
        void HPQOnScreenDisplay(int iPercentage, string sLeftIconPath, string sRightIconPath, out uint uiIdentity);
    }

    public interface IMultipleIconToaster
    {
        void HPQDisplayMultipleIconToasterWindow(int iDisplayTime, string sLeftIconPath, string sLeftText,
            string sMiddleIconPath, string sMiddleText, string sRightIconPath, string sRightText, out uint uiIdentity, int iArg1);
    }

    public interface Toaster : IToaster
    {
    }

    public interface ProgressBar : IProgressBar
    {
    }

    public interface MultipleIconToaster : IMultipleIconToaster
    {
    }

    internal static class ToasterLog
    {
        private static int s_iLastIdentity;

        /// <summary>
        /// Appends one line, the display's name and its arguments separated by '|', and returns the next identity.
        /// </summary>
        internal static uint Show(string sDisplay, params object[] aArgs)
        {
            string sLog = Environment.GetEnvironmentVariable("HPQ_TOASTER_LOG");
            if (!String.IsNullOrEmpty(sLog))
            {
                File.AppendAllText(sLog, sDisplay + "|" + String.Join("|", aArgs) + Environment.NewLine);
            }
            return (uint)Interlocked.Increment(ref s_iLastIdentity);
        }
    }

    public class ToasterClass : Toaster
    {
        public void HPQDisplayToasterWindow(int iDisplayTime, string sTitle, string sText, string sTextCommand, string sIconPath,
            string sIconCommand, int iArg1, int iArg2, out uint uiIdentity, int iArg3)
        {
            uiIdentity = ToasterLog.Show("Toaster", iDisplayTime, sTitle, sText, sTextCommand, sIconPath, sIconCommand, iArg1, iArg2, iArg3);
        }
    }

    public class ProgressBarClass : ProgressBar
    {
        public void HPQOnScreenDisplay(int iPercentage, string sLeftIconPath, string sRightIconPath, out uint uiIdentity)
        {
            uiIdentity = ToasterLog.Show("ProgressBar", iPercentage, sLeftIconPath, sRightIconPath);
        }
    }

    public class MultipleIconToasterClass : MultipleIconToaster
    {
        public void HPQDisplayMultipleIconToasterWindow(int iDisplayTime, string sLeftIconPath, string sLeftText,
            string sMiddleIconPath, string sMiddleText, string sRightIconPath, string sRightText, out uint uiIdentity, int iArg1)
        {
            uiIdentity = ToasterLog.Show("MultipleIcon", iDisplayTime, sLeftIconPath, sLeftText, sMiddleIconPath, sMiddleText,
                sRightIconPath, sRightText, iArg1);
        }
    }
}
