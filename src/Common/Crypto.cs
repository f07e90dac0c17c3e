/*
 * Encrypts and decrypts byte arrays with an RC2 key derived from an MD5 hash of a passphrase, by
 * calling the native CryptoAPI in coredll through the nested WinApi P/Invoke declarations. Each
 * public method opens its own verify-only provider context, builds the key through GetCryptoKey,
 * runs the operation and releases key and context in a finally block, so no handle outlives a
 * call. Encryption learns its output size from a first CryptEncrypt call on a null buffer, then
 * encrypts in place in a buffer of that size. A failed native call goes through Failed, which
 * throws a SystemException carrying the Win32 error code and its message text.
 */
namespace Common {
   using System;
   using System.Text;        
   using System.Windows.Forms;  
   using System.Runtime.InteropServices;
   
   /// <summary>
   /// Encryption and decryption helpers on top of the native CryptoAPI.
   /// </summary>
   public class Crypto  {
      /// <summary>
      /// Only static members are exposed, so no instances are created.
      /// </summary>
      private Crypto () {}

      /// <summary>
      /// Encrypts data; when IV has at least 8 bytes, its first 8 bytes are overwritten in place
      /// with random values and used as the key's IV. The caller reads the new IV from that same
      /// array, because the reference itself is never reassigned. The three-argument Decrypt needs
      /// those 8 bytes to recover the data.
      /// </summary>
      public static byte[] Encrypt(string passphrase, byte[] data, ref byte[] IV)
      {
         byte[] encryptData = null;
         IntPtr hProv = IntPtr.Zero;
         IntPtr hKey = IntPtr.Zero;

         try 
         {
            // A verify-only context has no key container, which is enough for hashing, derived
            // session keys and random numbers.
            if (!WinApi.CryptAcquireContext(ref hProv,
               null,
               WinApi.MS_ENHANCED_PROV,                
               WinApi.PROV_RSA_FULL, 
               WinApi.CRYPT_VERIFYCONTEXT)) 
            {
               Failed("CryptAcquireContext");
            }

            // The key comes from the same provider context, so it must be destroyed before that
            // context is released.
            hKey = GetCryptoKey(hProv, passphrase);
            if(IV != null && IV.Length >= 8 )
            {
               if (!WinApi.CryptGenRandom(hProv, 8, IV)) 
               {
                  Failed("CryptGenRandom");
               }
            }
            if (!WinApi.CryptSetKeyParam(hKey, WinApi.KP_IV, IV, 0)) 
            {
               Failed("CryptSetKeyParam");
            }
            // First pass: with a null buffer, CryptEncrypt only reports in outLen the size the
            // ciphertext needs. Because Final is true the block cipher pads to 8 bytes, e.g. 20
            // bytes of data need 24, and 16 bytes also need 24 since a whole padding block is
            // added.
            uint outLen = (uint)data.Length; 
            uint dataLen = (uint)data.Length; 
            if (!WinApi.CryptEncrypt(hKey, 
                        IntPtr.Zero, 
                        true, 0, null, ref outLen, dataLen)) 
            {
               Failed("CryptEncrypt");
            }
            // The plaintext is copied into the larger buffer because CryptEncrypt works in place.
            // outLen goes back to the plaintext length as input and comes back as the ciphertext
            // length, while dataLen gives the buffer capacity.
            encryptData = new byte[outLen];
            Buffer.BlockCopy(data, 0, encryptData, 0, data.Length);
            outLen = (uint)data.Length; 
            dataLen = (uint)encryptData.Length; 
            if (!WinApi.CryptEncrypt(hKey, 
                        IntPtr.Zero, 
                        true, 0, encryptData, 
                        ref outLen, dataLen)) 
            {
               Failed("CryptEncrypt");
            }
         } 
         finally 
         {
            // Key first, then the context it was derived from.
            if (hKey != IntPtr.Zero) 
            {
               WinApi.CryptDestroyKey(hKey);
            }
            if (hProv != IntPtr.Zero) 
            {
               WinApi.CryptReleaseContext(hProv, 0);
            }
         }      
         return encryptData;
      }

      /// <summary>
      /// Same steps as the IV overload but keeps the key's default IV, so the output depends only
      /// on passphrase and data; the two-argument Decrypt reverses it.
      /// </summary>
      public static byte[] Encrypt(string passphrase, byte[] data)
      {
         byte[] encryptData = null;
         IntPtr hProv = IntPtr.Zero;
         IntPtr hKey = IntPtr.Zero;

         try 
         {
            if (!WinApi.CryptAcquireContext(ref hProv,
               null,
               WinApi.MS_ENHANCED_PROV,                
               WinApi.PROV_RSA_FULL, 
               WinApi.CRYPT_VERIFYCONTEXT)) 
            {
               Failed("CryptAcquireContext");
            }

            hKey = GetCryptoKey(hProv, passphrase);
            uint outLen = (uint)data.Length; 
            uint dataLen = (uint)data.Length; 
            if (!WinApi.CryptEncrypt(hKey, 
               IntPtr.Zero, 
               true, 0, null, ref outLen, dataLen)) 
            {
               Failed("CryptEncrypt");
            }
            // Sized from the first pass, so the in-place encryption below has room for the padding
            // block.
            encryptData = new byte[outLen];
            Buffer.BlockCopy(data, 0, encryptData, 0, data.Length);
            outLen = (uint)data.Length; 
            dataLen = (uint)encryptData.Length; 
            if (!WinApi.CryptEncrypt(hKey, 
               IntPtr.Zero, 
               true, 0, encryptData, 
               ref outLen, dataLen)) 
            {
               Failed("CryptEncrypt");
            }
         } 
         finally 
         {
            if (hKey != IntPtr.Zero) 
            {
               WinApi.CryptDestroyKey(hKey);
            }
            if (hProv != IntPtr.Zero) 
            {
               WinApi.CryptReleaseContext(hProv, 0);
            }
         }      
         return encryptData;
      }

      /// <summary>
      /// Decrypts data with the key derived from passphrase and the key's default IV, matching the
      /// two-argument Encrypt.
      /// </summary>
      public static byte[] Decrypt(string passphrase, byte[] data)
      {
         // CryptDecrypt overwrites its buffer, so a copy is decrypted and the caller's array stays
         // unchanged.
         byte[] work = data.Clone() as byte[];
         byte[] decryptData = null;
         IntPtr hProv = IntPtr.Zero;
         IntPtr hKey = IntPtr.Zero;
         try 
         {
            if (!WinApi.CryptAcquireContext(ref hProv, 
                  null,
                  WinApi.MS_ENHANCED_PROV,                
                  WinApi.PROV_RSA_FULL, 
                  WinApi.CRYPT_VERIFYCONTEXT)) 
            {
               Failed("CryptAcquireContext");
            }

            hKey = GetCryptoKey(hProv, passphrase);
            // On return outLen holds the plaintext length with padding removed, e.g. 24 bytes of
            // ciphertext from 20 bytes of data give 20, so only that prefix of work is copied out.
            uint outLen = (uint)work.Length;
            if (!WinApi.CryptDecrypt(hKey, 
                        IntPtr.Zero, 
                        true, 0, work, ref outLen)) 
            {
               Failed("CryptDecrypt");
            }
            decryptData = new byte[outLen];
            Buffer.BlockCopy(work, 0, decryptData, 0, (int)outLen);
         } 
         finally 
         {
            if (hKey != IntPtr.Zero) 
            {
               WinApi.CryptDestroyKey(hKey);
            }
            if (hProv != IntPtr.Zero) 
            {
               WinApi.CryptReleaseContext(hProv, 0);
            }
         }
         return decryptData;
      }

      /// <summary>
      /// Decrypts with the given IV when it has at least 8 bytes; a null or shorter IV falls back
      /// to the key's default IV, exactly like the two-argument overload.
      /// </summary>
      public static byte[] Decrypt(string passphrase, byte[] data, byte[] IV)
      {
         byte[] work = data.Clone() as byte[];
         byte[] decryptData = null;
         IntPtr hProv = IntPtr.Zero;
         IntPtr hKey = IntPtr.Zero;
         try 
         {
            if (!WinApi.CryptAcquireContext(ref hProv, 
                  null,
                  WinApi.MS_ENHANCED_PROV,                
                  WinApi.PROV_RSA_FULL, 
                  WinApi.CRYPT_VERIFYCONTEXT)) 
            {
               Failed("CryptAcquireContext");
            }

            hKey = GetCryptoKey(hProv, passphrase);
            if(IV != null && IV.Length >= 8)
            {
               if (!WinApi.CryptSetKeyParam(hKey, WinApi.KP_IV, IV, 0)) 
               {
                  Failed("CryptSetKeyParam");
               }
            }
            uint outLen = (uint)work.Length;
            if (!WinApi.CryptDecrypt(hKey, 
                        IntPtr.Zero, 
                        true, 0, work, ref outLen)) 
            {
               Failed("CryptDecrypt");
            }
            decryptData = new byte[outLen];
            Buffer.BlockCopy(work, 0, decryptData, 0, (int)outLen);
         } 
         finally 
         {
            if (hKey != IntPtr.Zero) 
            {
               WinApi.CryptDestroyKey(hKey);
            }
            if (hProv != IntPtr.Zero) 
            {
               WinApi.CryptReleaseContext(hProv, 0);
            }
         }
         return decryptData;
      }

      /// <summary>
      /// Hashes the passphrase's ASCII bytes with MD5 and derives an RC2 key from that hash, so the
      /// same passphrase always yields the same key. The hash is destroyed here; the returned key
      /// belongs to the caller, who must destroy it before releasing hProv.
      /// </summary>
      static IntPtr GetCryptoKey(IntPtr hProv, 
         string passphrase) 
      {
         IntPtr hHash = IntPtr.Zero;
         IntPtr hKey = IntPtr.Zero;
         try 
         {
            if (!WinApi.CryptCreateHash(hProv, 
                        WinApi.CALG_MD5, 
                        IntPtr.Zero, 0, ref hHash)) 
            {
               Failed("CryptCreateHash");
            }
               
            // Encoding.ASCII turns any character outside ASCII into '?' before hashing.
            byte[] clearBytes = Encoding.ASCII.
              GetBytes(passphrase);
            if (!WinApi.CryptHashData(hHash, 
                           clearBytes, 
                           (uint)clearBytes.Length, 0)) 
            {
               Failed("CryptHashData");
            }
            // The flag value 1 equals CRYPT_EXPORTABLE declared below.
            if (!WinApi.CryptDeriveKey(hProv, 
                     WinApi.CALG_RC2,
                     hHash, 1, ref hKey)) 
            {
               Failed("CryptDeriveKey");
            }
         } 
         finally 
         {
            if (hHash != IntPtr.Zero)
            {
               WinApi.CryptDestroyHash(hHash);
            }
         }
         return hKey;
      }

      /// <summary>
      /// Never returns normally: it always throws, which ends the calling method and sends control
      /// through that method's finally block for cleanup.
      /// </summary>
      static void Failed(string command) 
      {
         // The error code is read first, before any other native call can replace it.
         uint lastError = WinApi.GetLastError();
         StringBuilder message = new StringBuilder(500);
         try 
         {
            // Looks up the system text for lastError into message, up to 500 characters; if the
            // call itself throws, "N/A." is used instead.
            WinApi.FormatMessage(WinApi.FORMAT_MESSAGE_FROM_SYSTEM,
               null, lastError, 0, message, 500, null);
         }
         catch 
         {
            message.Append("N/A.");
         }
         // The code is printed in hexadecimal, e.g. error 87 appears as 0x57.
         throw new SystemException(String.Format
                     ("{0} failed.\r\nLast error - 0x{1:x}.\r\n" +
                     "Error message - {2}",
                     command, lastError, message.ToString()));
      }
      /// <summary>
      /// P/Invoke declarations and constants for the CryptoAPI and error-reporting functions
      /// exported by coredll.
      /// </summary>
      private class WinApi 
      {
         /// <summary>
         /// ALG_ID values are built by OR-ing a class, a type and a sub-id: CALG_MD5 =
         /// (4&lt;&lt;13)|0|3 = 0x8003 and CALG_RC2 = (3&lt;&lt;13)|(3&lt;&lt;9)|2 = 0x6602.
         /// </summary>
         private const uint ALG_CLASS_HASH = (4 << 13);
         private const uint ALG_TYPE_ANY = (0);
         private const uint ALG_CLASS_DATA_ENCRYPT = (3 << 13);
         private const uint ALG_TYPE_STREAM = (4 << 9);
         private const uint ALG_TYPE_BLOCK = (3 << 9);
         private const uint ALG_SID_DES = 1;
         private const uint ALG_SID_RC4 = 1;
         private const uint ALG_SID_RC2 = 2;
         private const uint ALG_SID_MD5 = 3;
         public const uint KP_IV = 1;

         public const string MS_DEF_PROV = 
            "Microsoft Base Cryptographic Provider v1.0";

         public const string MS_ENHANCED_PROV = 
            "Microsoft Enhanced Cryptographic Provider v1.0";

         public const uint        PROV_RSA_FULL = 1;
         public const uint        CRYPT_VERIFYCONTEXT = 0xF0000000;
         public const uint        CRYPT_EXPORTABLE = 0x00000001;
         public const uint        CRYPT_KEYLENGTH128 = 0x00800000;

         private const string CryptDll = "coredll.dll";
         private const string KernelDll = "coredll.dll";

         public static readonly uint  CALG_MD5     = 
           (ALG_CLASS_HASH | ALG_TYPE_ANY | ALG_SID_MD5);

         public static readonly uint  CALG_DES     = 
           (ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_BLOCK | ALG_SID_DES);

         public static readonly uint  CALG_RC2     = 
           (ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_BLOCK | ALG_SID_RC2);

         public static readonly uint  CALG_RC4     = 
           (ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_STREAM | ALG_SID_RC4);

         // Native API Calls 
         [DllImport("coredll")]
         public static extern bool CryptAcquireContext(
            ref IntPtr phProv,
            string pszContainer,
            string pszProvider, 
            uint dwProvType, 
            uint dwFlags);

         [DllImport("coredll")]
         public static extern bool CryptReleaseContext(
            IntPtr hProv, 
            uint dwFlags);

         [DllImport("coredll")]
         public static extern bool CryptDeriveKey(
            IntPtr hProv, 
            uint Algid, 
            IntPtr hBaseData, 
            uint dwFlags, 
            ref IntPtr phKey);

         [DllImport("coredll")]
         public static extern bool CryptCreateHash(
            IntPtr hProv,
            uint Algid,
            IntPtr hKey,
            uint dwFlags,
            ref IntPtr phHash);
        
         [DllImport("coredll")]
         public static extern bool CryptHashData( 
            IntPtr hHash,
            byte[] pbData,
            uint   dwDataLen,
            uint dwFlags);

         /// <summary>
         /// pdwDataLen goes in as the plaintext length and comes out as the ciphertext length; with
         /// a null pbData only the needed size is reported; dwBufLen is the capacity of pbData.
         /// </summary>
         [DllImport("coredll")]
         public static extern bool CryptEncrypt( 
            IntPtr hKey,
            IntPtr hHash,
            bool Final,
            uint dwFlags,
            [In, Out] byte[] pbData,
            ref uint pdwDataLen,
            uint dwBufLen);

         /// <summary>
         /// pbData is decrypted in place and pdwDataLen comes back as the plaintext length.
         /// </summary>
         [DllImport("coredll")]
         public static extern bool CryptDecrypt( 
            IntPtr hKey,
            IntPtr hHash,
            bool Final,
            uint dwFlags,
            [In, Out] byte[] pbData,
            ref uint pdwDataLen);

         [DllImport("coredll")]
         public static extern bool CryptDestroyHash(IntPtr hHash);

         [DllImport("coredll")]
         public static extern bool CryptDestroyKey(IntPtr hKey);

         /// <summary>
         /// With KP_IV, pbData supplies the IV used by later encrypt or decrypt calls on hKey.
         /// </summary>
         [DllImport("coredll")]
         public static extern bool CryptSetKeyParam( 
            IntPtr hKey,
            uint dwParam,
            [In] byte[] pbData,
            uint dwFlags);

         /// <summary>
         /// Fills the first dwLen bytes of pbData with random data.
         /// </summary>
         [DllImport("coredll")]
         public static extern bool CryptGenRandom( 
            IntPtr hProv,
            uint dwLen,
            [In, Out] byte[] pbData);

         [DllImport("coredll")]
         public static extern uint GetLastError();

         // dwFlags Values
         public const uint FORMAT_MESSAGE_FROM_SYSTEM = (0x00001000);

         [DllImport("coredll")]
         public static extern uint FormatMessage( 
            uint dwFlags,
            string lpSource,
            uint dwMessageId,
            uint dwLanguageId,
            StringBuilder lpBuffer,
            uint nSize,
            string[] Arguments);      
      }
   } // class Crypto
} // namespace Common
