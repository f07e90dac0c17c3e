/*
 * Unlocks a saved store. The right passphrase shows each item with its own secret. Wrong
 * passphrases are counted, each failure reports the attempts left, and the fifth failure deletes
 * the store file and closes the form. SaveStoreWithTwoSecrets builds the store and reopens the
 * form on it.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace SecurePocketStore.Tests
{
  public class UnlockTest
  {
    private static void SaveStoreWithTwoSecrets(FormDriver driver)
    {
      driver.Create("correct horse");
      driver.Focus("textBoxSecret");
      driver.Type("textBoxSecret", "pin 1111");
      // Next takes the focus off the box, so pin 1111 is kept under First Item before the
      // selection moves on.
      driver.Click("buttonNext");
      driver.Focus("textBoxSecret");
      driver.Type("textBoxSecret", "iban");
      // Save closes the form; Start then opens a new one over the written file.
      driver.Click("buttonSave");
      driver.Start();
    }

    [Fact]
    public void RightPassphraseShowsTheSavedItemsAndSecrets()
    {
      FormDriver.Run(driver =>
      {
        SaveStoreWithTwoSecrets(driver);
        driver.Login("correct horse");
        Assert.Equal(1, driver.Get<TabControl>("tabControl1").SelectedIndex);
        Assert.Equal(3, driver.Items.Items.Count);
        Assert.Equal("First Item", driver.Items.Text);
        Assert.Equal("pin 1111", driver.Text("textBoxSecret"));
        driver.Items.SelectedIndex = 1;
        Assert.Equal("Second Item", driver.Items.Text);
        Assert.Equal("iban", driver.Text("textBoxSecret"));
        Assert.Empty(driver.Messages);
      });
    }

    /// <summary>
    /// Logs in with wrong passphrases until one fails to decrypt; a wrong key gives valid padding
    /// by chance about once in 256 tries, and that try shows an XML error instead.
    /// </summary>
    private static List<string> WrongLogin(FormDriver driver, ref int tries)
    {
      while (true)
      {
        driver.Messages.Clear();
        // Each try uses a new passphrase, "wrong horse 0", "wrong horse 1" and so on, counted
        // across calls through tries.
        driver.Login("wrong horse " + tries++);
        // A limit of twenty tries covers five failures plus the occasional padding hit.
        Assert.True(tries < 20);
        if (driver.Messages[0] == "Failed to decrypt the file.")
        {
          return driver.Messages;
        }
      }
    }

    [Fact]
    public void FifthWrongPassphraseDeletesTheStoreAndCloses()
    {
      FormDriver.Run(driver =>
      {
        SaveStoreWithTwoSecrets(driver);
        int tries = 0;
        // The first four failures count the remaining attempts down from 4 to 1 and keep the logon
        // page open.
        for (int remaining = 4; remaining > 0; remaining--)
        {
          Assert.Equal(new[] { "Failed to decrypt the file.", "Number of attempts remaining: " + remaining }, WrongLogin(driver, ref tries));
          Assert.Equal(0, driver.Get<TabControl>("tabControl1").SelectedIndex);
        }
        Assert.Equal(new[] { "Failed to decrypt the file.", "Due to unauthorized acces, data file has been destroyed." }, WrongLogin(driver, ref tries));
        Assert.False(File.Exists(FormDriver.StoreFile));
        Assert.True(driver.Form.IsDisposed);
      });
    }
  }
}
