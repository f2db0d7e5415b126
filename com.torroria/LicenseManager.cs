using System.Text;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security;
using System;
using System.Reflection;
using System.Management;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Parameters;


namespace com.torroria
{    
    public class LicenseManager
    {
        /// <summary>
        /// Reads an add-on license from file and validates its contents to ensure that it has not expired,
        /// applies to the correct range of versions, and is bound to this machine
        /// </summary>
        /// <param name="file">Path to the license file</param>
        /// <returns>Dictionary of license parameters - if the license is invalid, it will return a null object</returns>
        public static Dictionary<string, object> LoadLicense(string file)
        {
            if (!File.Exists(file))
            {
                return null;
            }

            // A malformed, undecryptable or incomplete file throws rather than returning null.
            // Json.NET stores integers as long, which the casts below rely on.
            Dictionary<string, object> license = readLicense(file);
            
            // if the license has expired, the license is invalid
            if ((long)license["expires"] < UnixTimeNow())
            {
                return null;
            }

            // if the license has a created time, a future date makes it invalid
            if (license.ContainsKey("created"))
            {
                // "created" is optional; when present it must not be later than the local clock.
                if ((long)license["created"] > UnixTimeNow())
                {
                    return null;
                }
            }

            // get assembly version of the caller
            Version version = Assembly.GetCallingAssembly().GetName().Version;

            // if the assembly version is not between the range specified then the license is invalid
            JObject versionJobject = (JObject)license["version"];
            // Min and max are inclusive bounds on the calling assembly's version, not this one's.
            // Unset components compare lower, so a max of "1.2" rejects assembly 1.2.0.0. Writing
            // "1.2.65535.65535" admits it.
            Version licenseVersionMin = new Version((string)versionJobject["min"]);
            Version licenseVersionMax = new Version((string)versionJobject["max"]);

            if (version < licenseVersionMin || version > licenseVersionMax)
            {
                return null;
            }

            // check machine identifiers
            JObject machineJobject = (JObject)license["machine"];
            // An empty machine block would skip the loop below and match any machine, so it is
            // rejected.
            if (machineJobject == null || machineJobject.Count == 0)
            {
                return null;
            }
            foreach (var parm in machineJobject)
            {
                // should be formatted with the key being the table.field combination
                string searchTable = parm.Key.ToString().Split('.')[0];
                // Keys must contain a dot. "Win32_BIOS.SerialNumber" yields table Win32_BIOS and
                // field SerialNumber. A key without a dot throws here, and any text after a second
                // dot is ignored.
                string searchField = parm.Key.ToString().Split('.')[1];
                // Every entry must match. A field WMI cannot supply returns null, which never
                // equals the stored value. Values come from the same WMI_get used by
                // GetLicenseRequest, so both sides are trimmed alike.
                if (parm.Value.ToString() != WMI_get(searchTable, searchField))
                {
                    return null;
                }
            }

            return license;
        }

        /// <summary>
        /// Returns current Unix time
        /// </summary>
        /// <returns>Unix time (epoch)</returns>
        private static long UnixTimeNow()
        {
            // Whole seconds since the epoch, truncated, taken from UTC to match the epoch's basis.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        /// <summary>
        /// Returns a value from a WMI object
        /// </summary>
        /// <param name="table">The table from the WMI database to get the value</param>
        /// <param name="field">The field from the WMI table to get the value</param>
        /// <returns>Value of the field or null if no value or does not exist</returns>
        private static string WMI_get(string table, string field)
        {
            ManagementObjectSearcher mos = new ManagementObjectSearcher("root\\CIMV2", string.Format("SELECT {0} FROM {1}", field, table));
            foreach (ManagementObject mo in mos.Get())
            {
                // Only the first instance with a non-null value counts, e.g. the first processor
                // on a multi-socket machine.
                if (mo[field] != null)
                {
                    return mo[field].ToString().Trim();
                }
            }

            return null;
        }
        
        /// <summary>
        /// Reads the license file and returns the license as an object
        /// </summary>
        /// <param name="filename">Path to the license file</param>
        /// <returns>Object containing the license contents</returns>
        private static Dictionary<string, object> readLicense(string filename)
        {
            // simply check to see if the license is valid JSON
            using (StreamReader sr = new System.IO.StreamReader(filename))
            using (JsonTextReader reader = new JsonTextReader(sr))
            {
                JsonSerializer serializer = new JsonSerializer();
                // This throws on invalid JSON before any decryption. The result itself is not
                // used.
                Object o = serializer.Deserialize(reader);
            }

            // deserialize the file to get the license contents
            Dictionary<string, string> licenseFile = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(filename));

            byte[] key;
            byte[] IV;

            // The file needs both "key" and "license" entries; a missing one throws
            // KeyNotFoundException.
            DecryptKeyIv(licenseFile["key"], out key, out IV);

            string message = DecryptIt(licenseFile["license"], key, IV);

            Dictionary<string, object> license = JsonConvert.DeserializeObject<Dictionary<string, object>>(message);

            return license;
        }

        /// <summary>
        /// Decrypts the message using the RSA public key and splits out the AES key and initialization vector
        /// </summary>
        /// <param name="message">The message to decrypt as a base64 string</param>
        /// <param name="key">Out parameter containing the AES key</param>
        /// <param name="iv">Out parameter containing the AES initialization vector</param>
        private static void DecryptKeyIv(string message, out byte[] key, out byte[] iv)
        {
            // 32 bytes for the AES key
            // iv is always 16 bytes with AES
            int keySize = 32;
            int ivSize = 16;

            // Public key is required to decrypt
            string publicKeyString = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAtJ2DVKqps3OdYLbZFhd6Tqty7lC68jFotsHikMDc3R7P5k0Sf4RkbYst2XNkdJdPirJF2ZqISt2njcdJO1CubnBO0R5xJD0PnYCbcpNKGPOMuDmrZOZEhcL/qj8aZnD5OWs73zhMVkiOBYeYbfWAoruN3HXio1JYHpdmGaHgZ0dBnkNeQK8B6/HU5wDhkbJkShRvWfE33i6g39d2Q031Ge5MoXOFa+UFn6VUSkdGW+IBHoXvTCy//hHYKcBu34f4VGC37ascdfK2L49Gn3LXvpDehrodSc25VZEe0zJiRb1vn4wulNERCSxoo3EL1pd0a70vyukTcPCNhxmgbpMPpwIDAQAB";

            RsaKeyParameters publicKey = (RsaKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKeyString));

            IBufferedCipher cipherIt = CipherUtilities.GetCipher("RSA");

            // False selects decryption. With the public key this recovers only data produced with
            // the matching private key.
            cipherIt.Init(false, publicKey);

            byte[] messageContent = Convert.FromBase64String(message);
            cipherIt.ProcessBytes(messageContent);
            // The decrypted block must hold at least 48 bytes, and its last 48 are the key
            // material. For a 256-byte block, bytes 208–239 are the AES key and bytes 240–255 are
            // the IV. Anything before them is discarded, so the split depends only on the tail.
            byte[] cipherText = cipherIt.DoFinal();

            //Keep only the trailing key and IV bytes
            byte[] newarr = cipherText.Skip(cipherText.Length - keySize - ivSize).ToArray();

            //Take the AES Key
            key = newarr.Take(keySize).ToArray();

            //Take the AES IV
            iv = newarr.Skip(keySize).Take(ivSize).ToArray();
        }

        /// <summary>
        /// Decrypts a base64 string with AES Rijndael
        /// </summary>
        /// <param name="s">Base64 string to decrypt</param>
        /// <param name="key">AES encryption key</param>
        /// <param name="IV">AES initialization vector</param>
        /// <returns>Decrypted string</returns>
        private static string DecryptIt(string s, byte[] key, byte[] IV)
        {
            string plaintext;

            // ready AES full object with mode (CBC) and secret key and IV from RSA portion
            RijndaelManaged crypto = new RijndaelManaged();
            // Default 128-bit blocks match the 16-byte IV, and the 32-byte key gives AES-256.
            // Default PKCS7 padding means a wrong key usually throws CryptographicException
            // instead of returning garbage.
            crypto.Mode = CipherMode.CBC;

            // do the decryption
            using (MemoryStream encryptedStream = new MemoryStream(Convert.FromBase64String(s)))
            using (ICryptoTransform decryptor = crypto.CreateDecryptor(key, IV))
            using (CryptoStream decryptStreamReader = new CryptoStream(encryptedStream, decryptor, CryptoStreamMode.Read))
            using (StreamReader decryptedBytes = new StreamReader(decryptStreamReader))
            {
                plaintext = decryptedBytes.ReadToEnd();
            }

            // clean up and return license result
            crypto.Clear();

            return plaintext;
            
        }

        /// <summary>
        /// This will generate a license request for the local machine which can embedded into the license by a site administrator.
        /// </summary>
        /// <returns>The system fingerprints as base64-encoded JSON</returns>
        public static string GetLicenseRequest()
        {
            // Only fields WMI actually returns are included, keyed as table.field, the form
            // LoadLicense splits.
            var systemFingerprints = new Dictionary<string, string>();
            string fingerprint;

            if ((fingerprint = WMI_get("Win32_BIOS", "SerialNumber")) != null)
            {
                systemFingerprints["Win32_BIOS.SerialNumber"] = fingerprint;
            }
            if ((fingerprint = WMI_get("Win32_BaseBoard", "SerialNumber")) != null)
            {
                systemFingerprints["Win32_BaseBoard.SerialNumber"] = fingerprint;
            }
            if ((fingerprint = WMI_get("Win32_Processor", "ProcessorId")) != null)
            {
                systemFingerprints["Win32_Processor.ProcessorId"] = fingerprint;
            }
            if ((fingerprint = WMI_get("Win32_Processor", "Name")) != null)
            {
                systemFingerprints["Win32_Processor.Name"] = fingerprint;
            }
            if ((fingerprint = WMI_get("Win32_OperatingSystem", "SerialNumber")) != null)
            {
                systemFingerprints["Win32_OperatingSystem.SerialNumber"] = fingerprint;
            }
            if ((fingerprint = WMI_get("Win32_OperatingSystem", "Caption")) != null)
            {
                systemFingerprints["Win32_OperatingSystem.Caption"] = fingerprint;
            }
            if ((fingerprint = WMI_get("Win32_ComputerSystem", "Manufacturer")) != null)
            {
                systemFingerprints["Win32_ComputerSystem.Manufacturer"] = fingerprint;
            }
            
            var json = JsonConvert.SerializeObject(systemFingerprints, Formatting.Indented);

            // ASCII turns non-ASCII characters into '?', so such a value would not match what WMI
            // reports at load time.
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(json));
        }

        public static string GetLicenseRequestHash()
        {
            // The hash covers the base64 text, not the JSON. It changes whenever any fingerprint
            // or the JSON formatting changes.
            return CalculateMD5Hash(GetLicenseRequest());
        }

        public static string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // Uppercase, two digits per byte, so the 16-byte MD5 gives 32 characters.
                sb.Append(hash[i].ToString("X2"));
            }

            return sb.ToString();
        }
    }
}
