/*
 * Checks the logon page at start. With no store file, all four fields show and the store and table
 * names differ from fixed defaults. With a store file present, only the passphrase box and the
 * login button show.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace SecurePocketStore.Tests
{
  public class StartTest
  {
    [Fact]
    public void WithoutStoreShowsPassphraseConfirmAndRandomNames()
    {
      FormDriver.Run(driver =>
      {
        Assert.Equal(0, driver.Get<TabControl>("tabControl1").SelectedIndex);
        foreach (string box in new[] { "textBoxPassword", "textBoxPasswordConfirm", "textBoxStore", "textBoxItems" })
        {
          Assert.True(driver.Get<Control>(box).Visible, box);
        }
        // The names differ from fixed defaults, and the table name has at least four characters.
        Assert.NotEqual("MyStore", driver.Text("textBoxStore"));
        Assert.NotEqual("MyTable", driver.Text("textBoxItems"));
        Assert.True(driver.Text("textBoxItems").Length >= 4);
      });
    }

    [Fact]
    public void WithStoreShowsPassphraseAndLoginOnly()
    {
      FormDriver.Run(driver =>
      {
        // Eight zero bytes suffice, since no login is attempted.
        File.WriteAllBytes(FormDriver.StoreFile, new byte[8]);
        // A new form is needed so that the file is present when the form opens.
        driver.Start();
        Assert.True(driver.Get<Control>("textBoxPassword").Visible);
        Assert.True(driver.Get<Control>("buttonLogin").Visible);
        Assert.False(driver.Get<Control>("textBoxPasswordConfirm").Visible);
        Assert.False(driver.Get<Control>("textBoxStore").Visible);
        Assert.False(driver.Get<Control>("textBoxItems").Visible);
      });
    }
  }
}
