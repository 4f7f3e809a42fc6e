using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO;
using System.Threading;

namespace evvaFen.Validate
{
    /// <summary>
    /// This class validates a data file (memory) along with its RSA signature file
    /// </summary>
    public class CCaslValidate
    {
        // CSP public key blob (placeholder)
        private static byte[] m_abyKey = new byte[] { };
        private const int m_nSignatureCheckMaxRetries = 5;

        /// <summary>
        /// The name of the default cryptography service provider container
        /// </summary>
        public const string m_sDefaultCryptoContainer = "evvaFen";

        /// <summary>
        /// Validates a file against its corresponding "[file_name].obtelor" signature file.
        /// </summary>
        /// <param name="sFile">Data file to validate</param>
        /// <returns>True if signature is valid, false otherwise.</returns>
        public static bool IsValidSignature(string sFile)
        {
            string sSignatureFile = sFile + ".obtelor";
            return IsValidSignature(sFile, sSignatureFile);
        }

        /// <summary>
        /// Validates a data file against its corresponding signature file.
        /// </summary>
        /// <param name="sFile">The data file to validate.</param>
        /// <param name="sSignatureFile">The signature file.</param>
        /// <returns>True if the signature is valid, false otherwise.</returns>
        public static bool IsValidSignature(string sFile, string sSignatureFile)
        {
            bool bValidated = true;

            // prepend the current process name to the cryptography service
            // provider (CSP) container name. Helps prevent container name conflict if the host
            // application is running under the same user account context as this application
            String csp_container = sFile + m_sDefaultCryptoContainer;
            try
            {
                // If the process name cannot be read, the container name is only the file path
                // plus the default name.
                System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess();
                if (process != null)
                    csp_container = process.ProcessName + "_" + csp_container;
            }
            catch { }

            byte[] byaData = null;
            byte[] byaSignature = null;

			// make sure both the file and its signature file exist
			if (!File.Exists(sFile) ||
                !File.Exists(sSignatureFile))
				bValidated = false;

			if (bValidated)
			{
                // Up to five attempts 300 ms apart, about 1.5 s in all, for a file another process
                // still holds open.
                int retries = 0;
                bool bDataRead = false;
                do
                {
                    try
                    {
                        byaData = File.ReadAllBytes(sFile);
                        bDataRead = true;
                    }
                    catch
                    {
                        // if the data was not successfully read
                        Thread.Sleep(300);
                        retries++;
                        bDataRead = false;
                        continue;
                    }
                    // Success leaves the loop; the catch's continue goes to the condition instead.
                    break;
                }
                while (!bDataRead && retries < m_nSignatureCheckMaxRetries);

                // read the contents of the signature file
                retries = 0;
                bool bSignatureRead = false;
                do
                {
                    try
                    {
                        byaSignature = File.ReadAllBytes(sSignatureFile);
                        bSignatureRead = true;
                    }
                    catch
                    {
                        // if the signature was not successfully read
                        Thread.Sleep(300);
                        retries++;
                        bSignatureRead = false;
                        continue;
                    }
                    break;
                }
                while (!bSignatureRead && retries < m_nSignatureCheckMaxRetries);
				
                // Missing or unreadable files give false without touching the CSP.
                if (!bDataRead ||
                    !bSignatureRead)
				{
					bValidated = false;
				}
                else
                {
					// VerifyData expects the signature in big-endian order, while CryptoAPI writes
					// signatures little-endian; the file is taken to be in CryptoAPI order, so
					// without this reversal even a matching file fails.
					Array.Reverse(byaSignature);
				}
			}

			if (bValidated)
			{
				// From here only a successful VerifyData can make the result true; every failed
				// step leaves it false.
				bValidated = false;
				CspParameters csp = null;
				RSACryptoServiceProvider rsaCsp = null;
				HashAlgorithm hash = null;
                
				try
				{
                    // create the CSP with a proper container name, note we do not
                    // throw if it fails, we just set it directly to null
					csp = new CspParameters();
					csp.KeyContainerName = csp_container;
                    // do not show UI popup boxes, otherwise some processing threads will
                    // stall waiting for a user input dialog to be dismissed.
                    csp.Flags = CspProviderFlags.NoPrompt;
				}
				catch 
				{
					csp = null;
				}

				try
				{
					// Must be the same hash algorithm the signer used, or verification always
					// fails.
					hash = new SHA1CryptoServiceProvider();
				}
				catch
				{
					hash = null;
				}

				// ie, we have successfully created both hash and csp params
				if (csp != null && hash != null)
				{
					// retry creating the CSP a limited number of times
					for (int i=0; rsaCsp == null && i < m_nSignatureCheckMaxRetries; i++)
					{
						try
						{
							rsaCsp = new RSACryptoServiceProvider(csp);
						}
						catch
						{
							rsaCsp = null;
						}
						
						// If the CSP was created, clear it and create it again
						if (rsaCsp != null)
						{
							// Setting PersistKeyInCsp to false before Clear deletes the named
							// container, so any key left in it is dropped and the import below
							// starts from an empty container.
							try
							{
								rsaCsp.PersistKeyInCsp = false;
								rsaCsp.Clear();
								rsaCsp = null;
							}
							catch
							{
								rsaCsp = null;
							}

							try
							{
								rsaCsp = new RSACryptoServiceProvider(csp);
							}
							catch
							{
								rsaCsp = null;
							}
						}

						// Sleep only after a failed attempt, so the loop creates the provider at
						// most five times.
						if (rsaCsp == null)
							Thread.Sleep(300);
					}

					if (rsaCsp != null && hash != null)
					{
						try
						{
							// A non-persisted key is removed from the container when Clear runs in
							// the cleanup below.
							rsaCsp.PersistKeyInCsp = false;
							rsaCsp.ImportCspBlob(CCaslValidate.m_abyKey);
							bValidated = rsaCsp.VerifyData(byaData, hash, byaSignature);
						}
						catch
						{
                            bValidated = false;
						}
					}
				}

				// Cleanup errors are swallowed so they never change the verification result.
				try
				{
					if (hash != null)
					{
						hash.Clear();
						hash = null;
					}
				}
				catch
				{
					hash = null;
				}

				try
				{
					if (rsaCsp != null)
					{
						rsaCsp.PersistKeyInCsp = false;
						rsaCsp.Clear();
						rsaCsp = null;
					}
				}
				catch
				{
					rsaCsp = null;
				}
			}

            return bValidated;
        }
    }
}
