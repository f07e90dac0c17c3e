/*
 * Covers the two ways to exit. Save writes the store encrypted, with an 8-byte IV file, and
 * overwrites the in-memory secret, passphrase and rows. Close disposes the form without writing. A
 * write that fails must leave the old file untouched.
 */
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace SecurePocketStore.Tests
{
  public class CloseTest
  {
    [Fact]
    public void SaveAndCloseWritesTheEncryptedStoreAndWipesMemory()
    {
      FormDriver.Run(driver =>
      {
        driver.Create("correct horse");
        driver.Focus("textBoxSecret");
        driver.Type("textBoxSecret", "pin 1111");
        driver.Click("buttonSave");
        Assert.True(driver.Form.IsDisposed);
        // The IV file holds exactly 8 bytes, the same IV size Crypto.Encrypt fills in CryptoTest.
        Assert.Equal(8, new FileInfo(FormDriver.StoreIvFile).Length);
        string store = Encoding.UTF8.GetString(File.ReadAllBytes(FormDriver.StoreFile));
        Assert.DoesNotContain("First Item", store);
        Assert.DoesNotContain("pin 1111", store);
        // The shown secret and the passphrase are overwritten with 'A' characters, one for each
        // character of "pin 1111" (8) and "correct horse" (13).
        Assert.Equal("AAAAAAAA", driver.Text("textBoxSecret"));
        Assert.Equal("AAAAAAAAAAAAA", driver.Get<EnhancedCrypto>("enhancedCrypto").Password);
        Assert.Equal(0, driver.Get<System.Data.DataSet>("ds").Tables[0].Rows.Count);
        Assert.Empty(driver.Messages);
      });
    }

    [Fact]
    public void AWriteThatCannotEncryptKeepsTheStoreOnDisk()
    {
      string store = Path.GetTempFileName();
      File.WriteAllText(store, "saved");
      EnhancedCrypto crypto = new EnhancedCrypto();
      crypto.Store = store;
      // A DataSet with no tables makes the write return false, and the file's existing text
      // "saved" must survive.
      Assert.False(crypto.WriteEncryptedDataToFile(new System.Data.DataSet("Store")));
      Assert.Equal("saved", File.ReadAllText(store));
      File.Delete(store);
    }

    [Fact]
    public void CloseOnlyExitsWithoutWriting()
    {
      FormDriver.Run(driver =>
      {
        driver.Create("correct horse");
        driver.Click("buttonClose");
        Assert.True(driver.Form.IsDisposed);
        Assert.False(File.Exists(FormDriver.StoreFile));
      });
    }
  }
}
