using System;
using log4net;
using System.Data.SQLite;
using System.IO;
using System.Security.Cryptography;

using System.Text;

namespace Code
{
    internal class Plugin_Crypto_Library
    {
        /// <summary>
        /// The UTF-8 bytes of keyString become the AES key and those of initVector the IV. The key
        /// has to be 16, 24 or 32 bytes and the IV 16, or assigning them throws
        /// CryptographicException. The plaintext is read back as text through a CryptoStream.
        /// </summary>
        private static string Decrypt(string data, string keyString, string initVector)
        {

            GeniusSports.LiveStats.Core.Guard.ArgumentNotEmpty(keyString, "keyString");
            GeniusSports.LiveStats.Core.Guard.ArgumentNotEmpty(initVector, "initVector");
            GeniusSports.LiveStats.Core.Guard.ArgumentGreaterOrEqual(keyString.Length, 16, "Length");

            if (keyString.Length > 16)
            {
                keyString.Substring(0, 16);
            }

            GetCorrectInitialisationVector(initVector);

            byte[] cipherTextBytes = Convert.FromBase64String(data);
            byte[] iv = Encoding.UTF8.GetBytes(initVector);
            byte[] keyBytes = Encoding.UTF8.GetBytes(keyString);
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Key = keyBytes;
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                {
                    using (MemoryStream msDecrypt = new MemoryStream(cipherTextBytes))
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                            {
                                return srDecrypt.ReadToEnd();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Brings a string to 16 characters: a longer one is cut and a shorter one is padded on the
        /// right with '0'. Example: "abc" becomes "abc" followed by thirteen '0' characters.
        /// </summary>
        private static string GetCorrectInitialisationVector(string initVector)
        {
            if (initVector.Length == 16)
            {
                return initVector;
            }
            else if (initVector.Length > 16)
            {
                return initVector.Substring(0, 16);
            }
            else
            {
                return initVector.PadRight(16, '0');
            }
        }


        /// <summary>
        /// Empty until DecryptEncrypted_KeyPLG stores the decrypted value; the other decrypt
        /// methods use it as their key.
        /// </summary>
        public static string KeyPLG = string.Empty;
        private static byte[] SaltPLG = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");
        private static byte[] InternalKeyPLG = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_");

        /// <summary>
        /// These ciphertexts are held as the bytes of Base64 text. Each is turned back into a
        /// string and decrypted with KeyPLG as the key and the SaltPLG string as the IV.
        /// </summary>
        private static byte[] encrypted_Encrypted_KeyLS = Encoding.ASCII.GetBytes("ENCRYPTED_KEY_LS_PLACEHOLDER");

        private static byte[] Encrypted_APIKey = Encoding.ASCII.GetBytes("ENCRYPTED_API_KEY_PLACEHOLDER");
        private static byte[] Encrypted_SQLiteCrypt_SerialNumber = Encoding.ASCII.GetBytes("ENCRYPTED_SERIAL_NUMBER_PLACEHOLDER");
        private static byte[] Encrypted_SQLiteCrypt_SecretKey = Encoding.ASCII.GetBytes("ENCRYPTED_SECRET_KEY_PLACEHOLDER");


        /// <summary>
        /// Recovers KeyPLG from the caller's ciphertext, using the built-in InternalKeyPLG as the
        /// key and SaltPLG as the IV.
        /// </summary>
        internal static void DecryptEncrypted_KeyPLG(string Encrypted_KeyPLG)
        {
            KeyPLG = Decrypt(Encrypted_KeyPLG, System.Text.Encoding.Default.GetString(InternalKeyPLG), System.Text.Encoding.Default.GetString(SaltPLG));
        }


        internal static string DecryptEncrypted_Encrypted_KeyLS()
        {
            return Decrypt(System.Text.Encoding.Default.GetString(encrypted_Encrypted_KeyLS), Plugin_Crypto_Library.KeyPLG, System.Text.Encoding.Default.GetString(Plugin_Crypto_Library.SaltPLG));
        }

        internal static string DecryptEncrypted_APIKey()
        {
            return Decrypt(System.Text.Encoding.Default.GetString(Encrypted_APIKey), Plugin_Crypto_Library.KeyPLG, System.Text.Encoding.Default.GetString(Plugin_Crypto_Library.SaltPLG));
        }

        internal static string DecryptEncrypted_License()
        {
            return Decrypt(System.Text.Encoding.Default.GetString(Encrypted_SQLiteCrypt_SerialNumber), Plugin_Crypto_Library.KeyPLG, System.Text.Encoding.Default.GetString(Plugin_Crypto_Library.SaltPLG));
        }

        internal static string DecryptEncrypted_DBKey()
        {
            return Decrypt(System.Text.Encoding.Default.GetString(Encrypted_SQLiteCrypt_SecretKey), Plugin_Crypto_Library.KeyPLG, System.Text.Encoding.Default.GetString(Plugin_Crypto_Library.SaltPLG));
        }
    }


    public static class SQLiteExtension
    {
        /// <summary>
        /// The probe runs before any key is set, so on an encrypted file the read fails and the
        /// status becomes encrypted.
        /// </summary>
        public static void OpenEncrypted(this SQLiteConnection sQLiteConnection)
        {
            
            sQLiteConnection.Open();

            if (SQLiteCommons.SQLiteCryptStatus == SQLiteCommons.SQLiteStatus.SQLiteUnchecked)
            {
                sQLiteConnection.testReadValues();
            }
            
            if (SQLiteCommons.SQLiteCryptStatus == SQLiteCommons.SQLiteStatus.SQLiteEncrypted)
            {
                // Runs on every open of an encrypted database, not only the first, sending the
                // decrypted key before the licence.
                sQLiteConnection.setSQLiteCryptParameters();
            }
        }

        public static void setSQLiteCryptParameters(this SQLiteConnection sQLiteConnection)
        {
            using (SQLiteCommand cmd = new SQLiteCommand("PRAGMA key='" + Plugin_Crypto_Library.DecryptEncrypted_DBKey() + "';", sQLiteConnection))
            {
                cmd.ExecuteNonQuery();
            }

            using (SQLiteCommand cmd = new SQLiteCommand("PRAGMA lic='" + Plugin_Crypto_Library.DecryptEncrypted_License() + "';", sQLiteConnection))
            {
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// A successful read marks the database as plain text. Any exception marks it as encrypted
        /// and is written to the console, not rethrown.
        /// </summary>
        public static void testReadValues(this SQLiteConnection sQLiteConnection)
        {
            try
            {
                sQLiteConnection.PerformTestQuery();
                SQLiteCommons.SQLiteCryptStatus = SQLiteCommons.SQLiteStatus.SQLitePlainText;
            }
            catch (Exception ex)
            {
                SQLiteCommons.SQLiteCryptStatus = SQLiteCommons.SQLiteStatus.SQLiteEncrypted;
                Console.WriteLine("Test query failed " + ex.Message);
            }
        }

        /// <summary>
        /// Reads one row of sqlite_master, which works only when the file's schema can be read.
        /// </summary>
        public static void PerformTestQuery(this SQLiteConnection sQLiteConnection)
        {
            using (SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM sqlite_master", sQLiteConnection))
            {
                using (SQLiteDataReader dr = cmd.ExecuteReader())
                {
                    dr.Read();
                }
            }
        }

    }
}
