/*
 * Saves a DataSet as encrypted XML in a store file plus an 8-byte IV file, loads it back as a
 * decrypted stream, and encrypts or decrypts single strings as Base64, all through Common.Crypto.
 * Password must be set before ItemPassword, and Store and StoreIv before the file methods; each
 * operation returns an empty value or false when no password is set. Crypto failures are caught
 * and shown in a message box instead of thrown. The last plaintext and ciphertext buffers stay in
 * fields so CleanUp can zero them.
 */
namespace SecurePocketStore {
   using System;
   using System.IO;
   using System.Text;
   using System.Windows.Forms;
   using System.Xml;
   using System.Data;
   using Common;
   
   /// <summary>
   /// EnhancedCrypto encrypts and decrypts the data store file and single data items
   /// </summary>
   public class EnhancedCrypto {

      private const string messageReadFailed    = "Failed to read the data.";
      private const string titleReadFailed      = "I/O error";
      private const string messageDecryptFailed = "Failed to decrypt the file.";
      private const string titleCryptoFailed    = "Cryptographic exception";
      private const string messageEncryptFailed = "Failed to encrypt the file";
      private const string messageEncryptItemFailed = "Failed to encrypt the data Item";
      private const string messageDecryptItemFailed = "Failed to decrypt the data Item";

      /// <summary>
      /// 8 bytes; refilled with random values on each write and read from the IV file on each load.
      /// </summary>
      private byte[] IV;
      /// <summary>
      /// Last plaintext and ciphertext handled, kept so CleanUp can clear them.
      /// </summary>
      private byte[] decryptData;
      private byte[] encryptData;
      private string passPhrase;
      /// <summary>
      /// Store password followed by the item password; the key source for single-item encryption.
      /// </summary>
      private string passPhraseItem;
      private string fileStore;
      private string fileStoreIv;
      private UnicodeEncoding unicodeEncoding;

      public EnhancedCrypto() 
      {
         IV = new byte[8];
         passPhrase = "";
         fileStore = "";
         unicodeEncoding = new UnicodeEncoding();
      }

      public string Password 
      {
         get 
         {
            return passPhrase;
         }
         set 
         {
            passPhrase = value;
         }
      }

      /// <summary>
      /// Joins the Password value current at the time of setting, so a later Password change does
      /// not update it.
      /// </summary>
      public string ItemPassword
      {
         set 
         {
            passPhraseItem = String.Concat(passPhrase, value);
         }           
      }

      public string Store
      {
         set 
         {
            fileStore = value;
         }
      }

      public string StoreIv
      {
         set 
         {
            fileStoreIv = value;
         }
      }

      /// <summary>
      /// Replaces the kept password with 'A' characters and zeros the last plaintext and ciphertext
      /// buffers.
      /// </summary>
      public void CleanUp() 
      {
         if (passPhrase.Length > 0) 
         {
            StringBuilder overwrite = new StringBuilder(passPhrase.Length);
            for (int i = 0; i < passPhrase.Length; i++) 
            {
               overwrite.Append('A');
            }
            passPhrase = passPhrase.Replace(passPhrase, overwrite.ToString());
            passPhrase.Remove(0, passPhrase.Length);
         }

         if (decryptData != null) 
         {
            Array.Clear(decryptData, 0, decryptData.Length);
         }
            
         if(encryptData != null)
         {
            Array.Clear(encryptData, 0, encryptData.Length);
         }
      }

      /// <summary>
      /// Encrypts the UTF-16 bytes of data with the item passphrase and no IV, returning Base64;
      /// e.g. "ab" is 4 bytes, padded to 8 encrypted bytes, 12 Base64 characters. Even empty data
      /// yields one padded block, so "" means no password or a failed encryption.
      /// </summary>
      public string EncryptBase64Data(string data)
      {
         if (passPhrase.Length == 0) 
         {
            return "";
         }
         decryptData = unicodeEncoding.GetBytes(data);
         try 
         {
            encryptData = Crypto.Encrypt(passPhraseItem, decryptData);
            return Convert.ToBase64String( encryptData , 0 , encryptData.Length );
         } 
         catch (SystemException) 
         {
            MessageBox.Show(messageEncryptItemFailed, 
                            titleCryptoFailed, 
                            MessageBoxButtons.OK, 
                            MessageBoxIcon.Error, 
                            MessageBoxDefaultButton.Button1);
            return "";
         }         
      }

      /// <summary>
      /// Reverses EncryptBase64Data; returns "" for no password, empty input or failed decryption.
      /// Base64 decoding runs outside the try, so malformed input throws to the caller.
      /// </summary>
      public string DecryptBase64Data(string data)
      {
         if (passPhrase.Length == 0 || data.Length == 0) 
         {
            return "";
         }
         encryptData = Convert.FromBase64String(data);
         try 
         {
            decryptData = Crypto.Decrypt(passPhraseItem, encryptData);
         } 
         catch (SystemException) 
         {
            MessageBox.Show(messageDecryptItemFailed, titleCryptoFailed, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            return "";
         }
         return unicodeEncoding.GetString(decryptData, 0, decryptData.Length);
      }

      /// <summary>
      /// Writes the DataSet as UTF-8 XML without schema, encrypted under a new random IV, to Store
      /// and that IV to StoreIv; false when no password is set or encryption fails.
      /// </summary>
      public bool WriteEncryptedDataToFile(DataSet dataSet) 
      {

         MemoryStream memoryStream = new MemoryStream();
         XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8);
         dataSet.WriteXml(xmlTextWriter, System.Data.XmlWriteMode.IgnoreSchema);
         if (passPhrase.Length == 0) 
         {
            return false;
         }         
         // Trimming capacity to the length makes GetBuffer return exactly the written bytes, with
         // no unused tail to encrypt.
         memoryStream.Capacity = (int)memoryStream.Length;
         decryptData = memoryStream.GetBuffer();
         try 
         {
            encryptData = Crypto.Encrypt(passPhrase, decryptData, ref IV);
         } 
         catch (SystemException)
         {
            MessageBox.Show(messageEncryptFailed, titleCryptoFailed, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            return false;
         }
         // File.OpenWrite does not truncate, so the old file is removed first to leave no tail
         // from a longer previous store.
         if( File.Exists(fileStore) == true)
         {
            File.Delete(fileStore);
         }
         using (FileStream fileStream = File.OpenWrite(fileStore)) 
         {
            fileStream.Write(encryptData, 0, encryptData.Length);
         }
            
         // Each write here is 8 bytes, so an IV file written by this method is fully replaced.
         using (FileStream fileStream = File.OpenWrite(fileStoreIv)) 
         {               
            fileStream.Write(IV, 0, 8);
            return true;
         }
      }

      /// <summary>
      /// Returns the decrypted store as a stream at position 0, or an empty stream when no password
      /// is set, the read is short or decryption fails.
      /// </summary>
      public MemoryStream ReadEncryptedDataFromFile() 
      {
         // -1 means the IV file was not exactly 8 bytes and 0 that it could not be opened; only 8
         // selects the IV overload.
         int ivBytesRead = -1;
         MemoryStream memoryStream = new MemoryStream();

         if (passPhrase.Length == 0) 
         {
            return memoryStream;
         }
         try 
         {
            using (FileStream fileStream = File.OpenRead(fileStoreIv)) 
            { 
               if (fileStream.Length == 8) 
               {
                  ivBytesRead = fileStream.Read(IV, 0, 8);
               }
            }
         } 
         catch (IOException) 
         {          
            ivBytesRead = 0;
         }

         using (FileStream fileStream = File.OpenRead(fileStore)) 
         {
            encryptData = new byte[fileStream.Length];
               
            int bytesRead = fileStream.Read(encryptData, 0, (int)fileStream.Length);
            if (bytesRead != fileStream.Length) 
            {
               MessageBox.Show(messageReadFailed, titleReadFailed, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
               return memoryStream;
            }
            try 
            {
               // Without a readable 8-byte IV file the key's default IV is used, matching data
               // written by the two-argument Encrypt.
               if (ivBytesRead == 8)
               {
                  decryptData = Crypto.Decrypt(passPhrase, encryptData, IV);
               }
               else
               {
                  decryptData = Crypto.Decrypt(passPhrase, encryptData);
               }

            }
            catch (SystemException) 
            {
               MessageBox.Show(messageDecryptFailed, titleCryptoFailed, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
               return memoryStream;
            }
            memoryStream.Write(decryptData, 0, decryptData.Length);
         }
         // Rewound so the caller reads from the start.
         memoryStream.Position = 0;
         return memoryStream;
      }
   }
}
