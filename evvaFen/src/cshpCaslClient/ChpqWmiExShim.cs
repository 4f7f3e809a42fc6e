/*
 * Runs one command through the HPQWMIEXLib COM method hpqExecMethodEx, sending an input byte
 * buffer and receiving an output byte buffer, with up to three attempts. Before the first attempt
 * it snapshots both buffers, because the call takes them by reference. After each exception it
 * rebuilds fresh buffers from those snapshots. The final code is written to the ref iRetCode and
 * is also returned.
 */
using System;
using System.Threading;
using HPQWMIEXLib;

namespace cshpCaslClient
{
    /// <summary>
    /// Holds no state; each CallBios call creates its own COM object, so calls do not share
    /// anything between them.
    /// </summary>
    internal class ChpqWmiExShim
    {
        /// <summary>
        /// shim for call bios commands. 3 retries are enforced, thread will sleep for 500 milliseconds in the event of any retry
        /// </summary>
        /// <param name="iCmd">command</param>
        /// <param name="iCmdType">command type</param>
        /// <param name="iSizeIn">size in</param>
        /// <param name="iSizeOut">size out</param>
        /// <param name="iRetCode">return code</param>
        /// <param name="abyDataIn">raw data buffer in</param>
        /// <param name="abyDataOut">raw data buffer out</param>
        /// <returns>return code of HPQWMIEXLib.CallBios</returns>
        public uint CallBios(int iCmd, int iCmdType, int iSizeIn, int iSizeOut,
                             ref uint iRetCode, byte[] abyDataIn, ref byte[] abyDataOut)
        {
            iRetCode = 0;
            object vIn = null, vOut = null;

            byte[] abyDataInCpy = null;
            byte[] abyDataOutCpy = null;

            // A null input becomes a zeroed buffer of iSizeIn bytes, e.g. iSizeIn 128 gives 128
            // zero bytes; the caller's own reference is untouched since abyDataIn is not ref.
            if (null == abyDataIn)
            {
                abyDataIn = new byte[iSizeIn];
            }
            vIn = abyDataIn;

            // Sized from iSizeOut when the caller passes null; the caller's abyDataOut is replaced
            // only after a call whose low 16 bits are zero.
            byte[] abyDataOutBuf = abyDataOut;
            if (null == abyDataOutBuf)
            {
                abyDataOutBuf = new byte[iSizeOut];
            }

            abyDataInCpy = new byte[abyDataIn.Length];

            for (int i = 0; i < abyDataInCpy.Length; i++)
            {
                abyDataInCpy[i] = abyDataIn[i];
            }

            abyDataOutCpy = new byte[abyDataOutBuf.Length];

            for (int i = 0; i < abyDataOutCpy.Length; i++)
            {
                abyDataOutCpy[i] = abyDataOutBuf[i];
            }

            vOut = abyDataOutBuf;

            int iRetryCount = 0;

            HPQWMIEXLib.hpqCallBiosExClass ofCallBiosEx = null;

            // At most three attempts; the break after a call that returns ends the loop whatever
            // the BIOS code is, so only exceptions cause a retry.
            while (iRetryCount < 3)
            {
                try
                {
                    ofCallBiosEx = new HPQWMIEXLib.hpqCallBiosExClass();
                    if (null != ofCallBiosEx)
                    {
                        ofCallBiosEx.hpqExecMethodEx((uint)iCmd, (uint)iCmdType, (uint)iSizeIn, (uint)iSizeOut, ref iRetCode, ref vIn, ref vOut);

                        // Only the low 16 bits decide success, so 0x00010000 counts as success and
                        // the output buffer is handed back.
                        if ((iRetCode & 0xFFFF) == 0)
                        {
                            abyDataOut = (byte[])vOut;
                        }
                        break;//vanila exit point out of while loop
                    }
                    else
                    {
                        string sErrorMessage = "WMI Service not yet available";
                        throw new Exception(sErrorMessage);
                    }
                }
                catch (Exception)
                {
                    // After an exception, waits 500 ms and restores both buffers from the
                    // snapshots so the next attempt starts from the same bytes; if every attempt
                    // throws, e_MISSING_COMPONENT is what the caller gets.
                    if (iRetryCount < 3)
                    {
                        Thread.Sleep(500);
                        //if most recent attempt failed, still keep a default error code
                        iRetCode = (uint)evvaFen.enReturnCode.e_MISSING_COMPONENT;

                        abyDataOutBuf = null;
                        abyDataIn = null;

                        abyDataIn = new byte[abyDataInCpy.Length];
                        for (int i = 0; i < abyDataInCpy.Length; i++)
                        {
                            abyDataIn[i] = abyDataInCpy[i];
                        }

                        abyDataOutBuf = new byte[abyDataOutCpy.Length];
                        for (int i = 0; i < abyDataOutCpy.Length; i++)
                        {
                            abyDataOutBuf[i] = abyDataOutCpy[i];
                        }

                        vIn = abyDataIn;
                        vOut = abyDataOutBuf;
                    }
                }
                ++iRetryCount;
            }
            return iRetCode;
        }
    }
}
