/*
 * Holds the library's shared constants: its display name, the event log source and log name used
 * for emergency messages, a maximum log file size, and a policy registry path. It also holds the
 * on/off, yes/no and true/false string tokens used by configurable commands, events and screens.
 * EmulationFolder builds a folder path under the all-users profile and creates that folder on
 * demand.
 */
using System;
using System.IO;

namespace evvaFen.Constants
{
  public static class CASLConstants
  {
    public const UInt32 MAX_LOG_FILE_SIZE = 1000000;
    public const String HP_CASL_NAME = "HP Common Access Library";
    public const String EMERGENCYEVENTLOGSOURCE = "HP Common Access Library";
    public const String EMERGENCYEVENTLOG = "Application";
    public const String CASL_POLICY_KEY = "Software\\Policies\\Velvito-Packard\\HP Common Access Service Library";

    static internal String EmulationFolder
    {
      get
      {
        // If AllUsersProfile is unset, the null value joins as an empty string, so the path starts
        // with a backslash.
        String strEmulationFolder = (System.Environment.GetEnvironmentVariable( "AllUsersProfile" ) + "\\Velvito-Packard\\HP CASL\\Emulation\\");
        // Creation errors are ignored and the path is still returned, so callers cannot assume the
        // folder exists.
        try
        {
          if( !Directory.Exists( strEmulationFolder ) )
            Directory.CreateDirectory( strEmulationFolder );
        }
        catch( Exception )
        {
        }

        return strEmulationFolder;
      }
    }

    // generic command/event configurable
    public const String ONOFFTYPE_ON      = "on";
    public const String ONOFFTYPE_OFF     = "off";
    public const String YESNOTYPE_YES     = "yes";
    public const String YESNOTYPE_NO      = "no";

    // screen configurable
    public const String BOOLEAN_TRUE      = "true";
    public const String BOOLEAN_FALSE     = "false";
  }
}
