/*
 * Exercises Common.Crypto directly. Encrypting with a ref IV fills in a new 8-byte IV and adds 8
 * bytes to the 24-byte data. Encrypting without an IV gives the same bytes each time, and a wrong
 * passphrase makes Decrypt throw.
 */
using System;
using System.Text;
using Common;
using Xunit;

namespace SecurePocketStore.Tests
{
  public class CryptoTest
  {
    private static readonly byte[] Data = Encoding.ASCII.GetBytes("a secret of 24 bytes....");

    [Fact]
    public void EncryptWithIvThenDecryptGivesTheDataBack()
    {
      byte[] iv = new byte[8];
      byte[] encrypted = Crypto.Encrypt("passphrase", Data, ref iv);
      Assert.NotEqual(new byte[8], iv);
      Assert.Equal(Data.Length + 8, encrypted.Length);
      Assert.Equal(Data, Crypto.Decrypt("passphrase", encrypted, iv));
      // Without the IV the same ciphertext does not decrypt to the data, so the IV must be kept
      // with it.
      Assert.NotEqual(Data, Crypto.Decrypt("passphrase", encrypted));
    }

    [Fact]
    public void EncryptWithoutIvThenDecryptGivesTheDataBack()
    {
      byte[] encrypted = Crypto.Encrypt("passphrase", Data);
      // Two encryptions are byte-equal, so this form is deterministic for a given passphrase and
      // data.
      Assert.Equal(encrypted, Crypto.Encrypt("passphrase", Data));
      Assert.Equal(Data, Crypto.Decrypt("passphrase", encrypted));
    }

    [Fact]
    public void WrongPassphraseMakesDecryptThrow()
    {
      byte[] encrypted = Crypto.Encrypt("passphrase", Data);
      SystemException failure = Assert.Throws<SystemException>(() => Crypto.Decrypt("passphrasf", encrypted));
      Assert.StartsWith("CryptDecrypt failed.", failure.Message);
    }
  }
}
