/*
 * Turns license fields into a Base64 license key and back. LicensekeyGenerate fills a License,
 * serialises it through ToXML and passes the text to Encrypt, which DES-encrypts it and
 * Base64-encodes the cipher bytes. decrypt undoes both steps and returns the XML text, which
 * License.FromXML can read. Both directions build their key from the same ASCII literal and pass
 * that array as both key and IV, so the two literals must stay identical for decryption to
 * succeed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Xrm.Sdk;

namespace EditableGridSettings 
{
    public class LicenseKey
    {
        public string LicensekeyGenerate(Guid OrgId, string OrgName, int noofusers, DateTime ExpiryDate, string RelProdLicNames)
        {
            License data = new License();

            try
            {


                data.OrgGuid = OrgId;
                data.OrgName = OrgName;
                data.NoOfUsers = noofusers;
                data.ExpiryDate = ExpiryDate;
                data.RelProdNames = RelProdLicNames;

                // A FormatException raised while filling or serialising the license is rethrown as
                // a plugin exception; any other exception propagates unchanged.
                return Encrypt(data.ToXML);
            }
            catch (FormatException fex)
            {
                throw new InvalidPluginExecutionException(fex.Message);
            }
        }

        public string Encrypt(string xmlString)
        {
            byte[] _key = { };
                        
            byte[] kry = Encoding.ASCII.GetBytes("KEY_HERE");

            MemoryStream mStream = new MemoryStream();

            try
            {
                // Null or empty input is rejected before any stream work; the catch below turns
                // this into a plugin exception.
                if (string.IsNullOrEmpty(xmlString))
                {
                    throw (new ArgumentNullException("The string which needs to be encrypted can not be null."));
                }
                _key = kry;                
                using (DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(mStream
                                                    , cryptoProvider.CreateEncryptor(_key, kry)
                                                    , CryptoStreamMode.Write))
                    {
                        using (StreamWriter writer = new StreamWriter(cryptoStream))
                        {
                            writer.Write(xmlString);
                            writer.Flush();
                            // FlushFinalBlock pads and writes the last cipher block, so the memory
                            // stream's length is only complete after this call.
                            cryptoStream.FlushFinalBlock();
                            writer.Flush();
                            // GetBuffer can return a larger array than the data written, so only
                            // the first Length bytes are encoded; the result is computed before
                            // the using blocks dispose the streams.
                            return Convert.ToBase64String(mStream.GetBuffer(), 0, (int)mStream.Length);
                        }
                    }
                }


            }
            catch (IOException ioEx)
            {
               
                throw new InvalidPluginExecutionException(ioEx.Message);
            }
            catch (Exception ex)
            {   
                throw new InvalidPluginExecutionException(ex.Message);
            }
            finally
            {
                // Runs on both success and failure; closing a MemoryStream that is already closed
                // has no further effect.
                mStream.Close();
            }
        }



        /// <summary>
        /// Returns an integer from min up to, but not including, max.
        /// </summary>
        private int RandomNumber(int min, int max)
        {
            Random random = new Random();
            return random.Next(min, max);
        }

        private string RandomString(int size, bool lowerCase)
        {
            StringBuilder builder = new StringBuilder();
            Random random = new Random();
            char ch;
            for (int i = 0; i < size; i++)
            {
                // 26 * NextDouble() + 65 lies in [65, 91), and flooring gives 65 to 90, the ASCII
                // codes for 'A' to 'Z'; for example, 0.5 gives 78, which is 'N'.
                ch = Convert.ToChar(Convert.ToInt32(Math.Floor(26 * random.NextDouble() + 65)));
                builder.Append(ch);
            }
            // Lowercasing applies to the whole result, so size 4 with true yields four letters
            // from 'a' to 'z'.
            if (lowerCase)
                return builder.ToString().ToLower();
            return builder.ToString();
        }
        public string decrypt(string cryptedString)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(RandomString(4, true));
            builder.Append(RandomNumber(1000, 9999));
            builder.Append(RandomString(2, false));

            byte[] _key = {};
            byte[] kry = Encoding.ASCII.GetBytes("KEY_HERE");
            // Unlike in Encrypt, this exception is not wrapped and reaches the caller as
            // ArgumentNullException.
            if (string.IsNullOrEmpty(cryptedString))
            {
                throw new ArgumentNullException("The string which needs to be decrypted can not be null.");
            }
           
            _key = kry;
            using (DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider())
            {
                // FromBase64String throws FormatException when the input is not valid Base64.
                using (MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(cryptedString)))
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream
                                                    , cryptoProvider.CreateDecryptor(_key, kry)
                                                    , CryptoStreamMode.Read))
                    {
                        using (StreamReader reader = new StreamReader(cryptoStream))
                        {
                            // ReadToEnd drains the decrypting stream; the reader's default UTF-8
                            // decoding matches the writer's default UTF-8 encoding in Encrypt.
                            return reader.ReadToEnd();
                        }
                    }
                }
            }

        }






    }
}
