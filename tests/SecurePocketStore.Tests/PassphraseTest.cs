/*
 * Changing the passphrase from the logon page checks the new pair as creation does, then returns
 * to the unlocked store. After saving, only the new passphrase opens the store; the old one leaves
 * the dataset null.
 */
using System.Windows.Forms;
using Xunit;

namespace SecurePocketStore.Tests
{
  public class PassphraseTest
  {
    [Fact]
    public void ChangedPassphraseAloneOpensTheSavedStore()
    {
      FormDriver.Run(driver =>
      {
        driver.Create("correct horse");
        driver.Focus("textBoxSecret");
        driver.Type("textBoxSecret", "pin 1111");
        // Going back to the logon tab is allowed while a store is unlocked.
        driver.Get<TabControl>("tabControl1").SelectedIndex = 0;
        driver.Click("buttonChangePassword");
        driver.Type("textBoxPassword", "battery staple");
        driver.Type("textBoxPasswordConfirm", "battery stapler");
        driver.Click("buttonLogin");
        driver.Type("textBoxPassword", "short");
        driver.Type("textBoxPasswordConfirm", "short");
        driver.Click("buttonLogin");
        // Each refused pair gives one message and keeps the page open for another try.
        Assert.Equal(new[] { "Passphrases do not match.", "Passphrase too short. At least 7 characters are required." }, driver.Messages);
        driver.Type("textBoxPassword", "battery staple");
        driver.Type("textBoxPasswordConfirm", "battery staple");
        driver.Click("buttonLogin");
        Assert.Equal(1, driver.Get<TabControl>("tabControl1").SelectedIndex);
        Assert.Equal("pin 1111", driver.Text("textBoxSecret"));
        driver.Click("buttonSave");

        driver.Start();
        driver.Messages.Clear();
        driver.Login("correct horse");
        // Only the presence of messages is checked, since a wrong key can fail in more than one
        // way, as UnlockTest describes.
        Assert.NotEmpty(driver.Messages);
        Assert.Null(driver.Get<object>("ds"));
        driver.Login("battery staple");
        Assert.Equal("pin 1111", driver.Text("textBoxSecret"));
      });
    }
  }
}
