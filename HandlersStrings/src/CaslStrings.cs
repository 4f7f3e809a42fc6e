/*
 * Looks up a string by ID in the string resources embedded in the same assembly as this class, and
 * returns a placeholder naming the ID if the lookup finds nothing or fails.
 */
using System;
using System.Reflection;

namespace HandlersStrings
{
    public class CaslStrings
    {
        public string GetString(string sID)
        {
            string sRetVal = "<<<String for '" + sID + "' not found.>>>";
            // Retrieve the assembly with the requested resource.
            System.Reflection.Assembly assem = this.GetType().Assembly;
            try
            {
                // Retrieve the resource string.
                System.Resources.ResourceManager rm =
                    new System.Resources.ResourceManager("HandlersStrings.Resources.string", assem);
                sRetVal = rm.GetString(sID);
                // ResourceManager.GetString returns null for an ID that is absent rather than
                // throwing, so null is replaced with the placeholder too.
                if (sRetVal == null)
                {
                    sRetVal = "<<<String for '" + sID + "' not found.>>>";
                }
            }
            catch (System.Resources.MissingManifestResourceException)
            {
                sRetVal = "<<<String for '" + sID + "' not found.>>>";
            }
            catch
            {
                sRetVal = "<<<String for '" + sID + "' not found.>>>";
            }
            return sRetVal;
        }
    }
}
