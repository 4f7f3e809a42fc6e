/*
 * Converts bytes between binary-coded decimal and plain values, reads and sets single bits, and
 * runs BIOS read and write commands. Each BIOS call creates a new ChpqWmiExShim and passes
 * CallBios the command, the command type, the input size and the expected output size. A nonzero
 * call result or BIOS return code is logged as a warning and becomes the returned enReturnCode.
 * The shorter ReadBIOS and WriteBIOS overloads cast their command-type enum by numeric value and
 * forward to the full versions. The only shared object is the ChpCASL.Log logger, which traces
 * entry and exit of each full call.
 */
using System;
using System.Reflection;
using System.Management;
using System.Xml.Schema; 
using System.Xml.Serialization; 

using evvaFen.Constants;

namespace evvaFen
{
  public static class CCaslUtil
  {
    /*-------------------- Internal Functions ---------------------------------*/
    internal static Byte ConvertFromBCD( Byte bBCD )
    {
      // The high nibble gives the tens and the low nibble gives the units, so 0x42 becomes 4*10+2
      // = 42. Both nibbles are assumed to be 0-9.
      return (Byte)(((bBCD & 0xF0) >> 4) * 10 + (bBCD & 0x0F));
    }
    internal static Byte ConvertToBCD( Byte bDecimal )
    {
      // This is the reverse of ConvertFromBCD, so 42 becomes 4*16+2 = 0x42. Inputs above 99 do not
      // fit in two digits: 100 gives 0xA0.
      return (Byte)((bDecimal / 10) * 16 + (bDecimal % 10));
    }
    internal static void SetBit( ref Byte bByte, int nBit, Boolean bState )
    {
      // nBit counts from 0, the least significant bit, up to 7.
      if( nBit > 7 )
        throw new Exception( "SetBit nBit > 7: " + nBit );

      // With bByte 0x05, setting bit 1 gives 0x07, and clearing bit 0 gives 0x04.
      if( bState == true )
      {
        //Set bit
        bByte = (Byte)( bByte | (Byte)( 1 << nBit ) );
      }
      else
      {
        //Clear bit
        bByte = (Byte)( bByte & ~( (Byte)( 1 << nBit ) ) );
      }
    }
    internal static Boolean GetBit( Byte bByte, int nBit )
    {
      if( nBit > 7 )
        throw new Exception( "GetBit nBit > 7: " + nBit );

      // The mask keeps only bit nBit, so any nonzero result means the bit is set.
      if( ( bByte & (Byte)( 1 << nBit ) ) == 0 )
      {
        return false;
      }
      else
      {
        return true;
      }
    }
    internal static enReturnCode ReadBIOS( enBIOSCommands eCmd, enReadCmdType eCmdType, UInt32 iSizeIn, Byte[] byDataIn, enSizeOut eSizeOut, out Byte[] byDataOut )
    {
      ChpCASL.Log.TraceInMessage( MethodInfo.GetCurrentMethod().DeclaringType.ToString(), "ReadBIOS", "Started with BIOS Command: (" + eCmd.ToString() + ") Command Type: (" + ( (Int32)eCmdType ) + ") SizeOut: (" + eSizeOut.ToString() + ")" );

      enReturnCode eRc = enReturnCode.e_OK;

      //Start Clean
      byDataOut = new byte[ (UInt32)eSizeOut ];

      UInt32 dwRetCode = 0;
      UInt32 dwResult = 0;

      cshpCaslClient.ChpqWmiExShim chpWmi = new cshpCaslClient.ChpqWmiExShim();     

      // byDataOut is passed by ref and sized beforehand to eSizeOut bytes, so the shim fills a
      // buffer of the expected length.
      dwResult = chpWmi.CallBios( (Int32)eCmd, (Int32)eCmdType, (Int32)iSizeIn, (Int32)eSizeOut, ref dwRetCode, byDataIn, ref byDataOut );

      // Either a nonzero call result or a nonzero BIOS return code counts as failure. The code is
      // then taken from dwRetCode, and byDataOut becomes null, so callers get no partial data.
      if( dwResult != 0 || dwRetCode != 0 )
      {
        String strError = ( "wmi.ExecMethod failed! iResult:" + dwResult + " iRetCode:" + dwRetCode );
        ChpCASL.Log.WarningMessage( MethodInfo.GetCurrentMethod().DeclaringType.ToString(), "ReadBIOS", strError );
        eRc = (enReturnCode)dwRetCode;
        byDataOut = null;
      }
      else
      {
        String strBytes = "";
        // The hex dump is only built when Info messages would be logged. It reads eSizeOut bytes
        // from the buffer.
        if( ChpCASL.Log.EMinLogLevel <= enLogLevels.e_Info )
        {
          for( UInt32 i = 0; i < (UInt32)eSizeOut; i++ )
          {
            strBytes += String.Format( "{0:X2} ", byDataOut[i] );
          }
          ChpCASL.Log.InformationMessage( MethodInfo.GetCurrentMethod().DeclaringType.ToString(), "ReadBIOS", "wmi.ExecMethod returned: " + strBytes );
        }
      }

      ChpCASL.Log.TraceOutMessage( MethodInfo.GetCurrentMethod().DeclaringType.ToString(), "ReadBIOS", "Completed with: " + eRc.ToString() );

      return eRc;
    }
    internal static enReturnCode ReadBIOS( enBIOSCommands eCmd, enReadCmdType eCmdType, enSizeOut eSizeOut, out Byte[] byData )
    {
      // Commands with no input pass a size of 0 and null data.
      return ReadBIOS( eCmd, eCmdType, 0, null, eSizeOut, out byData );
    }
    internal static enReturnCode ReadBIOS( enBIOSCommands eCmd, enPMCManagementCmdType eCmdType, enSizeOut eSizeOut, out Byte[] byData )
    {
      return ReadBIOS( eCmd, (enReadCmdType)eCmdType, eSizeOut, out byData );
    }
    internal static enReturnCode ReadBIOS( enBIOSCommands eCmd, enSecurityCmdType eCmdType, enSizeOut eSizeOut, out Byte[] byData )
    {
      return ReadBIOS( eCmd, (enReadCmdType)eCmdType, eSizeOut, out byData );
    }
    internal static enReturnCode WriteBIOS( enBIOSCommands eCmd, enWriteCmdType eCmdType, UInt32 nSizeIn, Byte[] byData )
    {
      ChpCASL.Log.TraceInMessage( MethodInfo.GetCurrentMethod().DeclaringType.ToString(), "WriteBIOS", "Started with BIOS Command: (" + eCmd.ToString() + ") Command Type: (" + ( (Int32)eCmdType ) + ") SizeIn: (" + nSizeIn + ")" );
      
      enReturnCode eRc = enReturnCode.e_OK;

      // Null data skips the shim call and returns e_INVALID_PARAMETER.
      if( byData == null )
        eRc = enReturnCode.e_INVALID_PARAMETER;

      if( eRc == enReturnCode.e_OK )
      {
        String strBytes = "";
        // nSizeIn bytes are read from byData, so nSizeIn must not exceed byData.Length.
        for( UInt32 i = 0; i < nSizeIn; i++ )
        {
          strBytes += String.Format( "{0:X2} ", byData[i] );
        }
        ChpCASL.Log.InformationMessage( MethodInfo.GetCurrentMethod().DeclaringType.ToString(), "WriteBIOS", "wmi.ExecMethod input: " + strBytes );
      }

      if( eRc == enReturnCode.e_OK )
      {

        //In the current functionality we only have get params that do not use a response, so hard code it at 0
        enSizeOut eSizeOut = enSizeOut.eSIZE_0;
        Byte[] byDataIn = byData;
        // No response buffer is supplied, which matches the output size of 0.
        Byte[] byDataOut = null;

        UInt32 dwRetCode = 0;
        UInt32 dwResult = 0;

        cshpCaslClient.ChpqWmiExShim chpWmi = new cshpCaslClient.ChpqWmiExShim();

        dwResult = chpWmi.CallBios( (Int32)eCmd, (Int32)eCmdType, (Int32)nSizeIn, (Int32)eSizeOut, ref dwRetCode, byDataIn, ref byDataOut );

        if( dwResult != 0 || dwRetCode != 0 )
        {
          String strError = ( "wmi.ExecMethod failed! iResult:" + dwResult + " iRetCode:" + dwRetCode );
          ChpCASL.Log.WarningMessage( MethodInfo.GetCurrentMethod().DeclaringType.ToString(), "WriteBIOS", strError );
          // On failure only the return code changes, and the write's input buffer is left as it
          // was.
          eRc = (enReturnCode)dwRetCode;
        }
      }

      ChpCASL.Log.TraceOutMessage( MethodInfo.GetCurrentMethod().DeclaringType.ToString(), "WriteBIOS", "Completed with: " + eRc.ToString() );

      return eRc;
    }
    internal static enReturnCode WriteBIOS( enBIOSCommands eCmd, enPMCManagementCmdType eCmdType, UInt32 nSizeIn, Byte[] byData )
    {
      return WriteBIOS( eCmd, (enWriteCmdType)eCmdType, nSizeIn, byData );
    }
  }
}
