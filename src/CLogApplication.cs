/*
 * Appends timestamped entries to a log file in the user's personal folder, each entry
 * DES-encrypted with a fixed key and IV and stored as one Base64 line. Write does nothing until
 * Enabled is set. It resolves the path on first use through Initialize and passes every entry
 * through Encrypt.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace DorbeMex
{
    public static class CLogApplication
    {
        /// <summary>
        /// Off by default. Write checks it on every call, so it can be turned on or off at any
        /// time.
        /// </summary>
        static public bool Enabled = false;
        static private string m_file;
        private static byte[] m_key = ASCIIEncoding.ASCII.GetBytes("KEY-HERE");   // define the private key, must be 8 bytes 
        private static byte[] m_iv = ASCIIEncoding.ASCII.GetBytes("IV--HERE");  // define the initializ. vect., must be 8 bytes 

        static public void Initialize()
        {
            // The folder is combined into the path but not created here. If it does not exist,
            // opening the writer in Write throws and the catch there drops the entry.
            m_file = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "MPManager") + Path.DirectorySeparatorChar + "DorbeMex.log";
        }

        static public string Encrypt(string originalString)
        {
            try
            {    // check arguments 
                // Null and empty input both throw here, and the catch below returns the input
                // unchanged.
                if (String.IsNullOrEmpty(originalString))
                    throw new ArgumentNullException("The string which needs to be encrypted can not be null.");

                DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();  // create provider 
                MemoryStream memoryStream = new MemoryStream(); // create stream for writing
                CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoProvider.CreateEncryptor(m_key, m_iv), CryptoStreamMode.Write);
                StreamWriter writer = new StreamWriter(cryptoStream);
                writer.Write(originalString);   // write string into stream
                writer.Flush();
                // Writes the final padded block before the buffer is read. GetBuffer can hold
                // spare capacity past Length, so the Base64 below is limited to Length.
                cryptoStream.FlushFinalBlock();
                writer.Flush();
                string sEncrStr = Convert.ToBase64String(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);	// encode memory buffer to base64 string and return 
                writer.Close();
                writer.Dispose();
                return sEncrStr;
            }
            catch (Exception ex) { ex.ToString(); }
            // Reached after any failure, so the caller gets the plaintext back in place of
            // ciphertext.
            return originalString;
        }

        static public void Write(String text)
        {
            try
            {
                if (Enabled == true)
                {
                    if (String.IsNullOrEmpty(m_file)) Initialize();

                    DateTime dt = DateTime.Now;

                    StreamWriter log = new StreamWriter(m_file, true);
                    // Only the time of day is stamped. The line break goes after the encrypted
                    // text, so each line holds exactly one Base64 entry.
                    log.Write(Encrypt(dt.ToString("HH:mm:ss") + " - " + text));
                    log.WriteLine();
                    log.Close();
                    log.Dispose();
                }
            }
            catch(Exception ex){ex.ToString();}
        }
    }
}
