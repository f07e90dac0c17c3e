/*
 * Drives the first-run logon page. Valid names plus matching passphrases of at least seven
 * characters move to the store tab with three default items. Each checked mistake shows exactly
 * one warning and leaves the logon page open, the dataset null and the confirm box visible.
 */
using System.Windows.Forms;
using Xunit;

namespace SecurePocketStore.Tests
{
  public class CreateTest
  {
    [Fact]
    public void GoodInputCreatesTheStoreWithThreeItems()
    {
      FormDriver.Run(driver =>
      {
        // A leading underscore and a digit after the first character are accepted in names; the
        // theory's "9Store" shows that a leading digit is refused.
        driver.Type("textBoxStore", "_b9Store");
        driver.Type("textBoxItems", "Table");
        driver.Create("seven77");
        Assert.Empty(driver.Messages);
        Assert.Equal(1, driver.Get<TabControl>("tabControl1").SelectedIndex);
        Assert.Equal(new[] { "First Item", "Second Item", "Third Item" },
          new[] { driver.Items.GetItemText(driver.Items.Items[0]), driver.Items.GetItemText(driver.Items.Items[1]), driver.Items.GetItemText(driver.Items.Items[2]) });
        Assert.Equal("First Item", driver.Items.Text);
      });
    }

    [Theory]
    [InlineData("correct horse", "correct horsf", "MyStore", "Table", "Passphrases do not match.")]
    [InlineData("short", "short", "MyStore", "Table", "Passphrase too short. At least 7 characters are required.")]
    [InlineData("correct horse", "correct horse", "9Store", "Table", "Store Name either too short or does not match XML V1.0")]
    [InlineData("correct horse", "correct horse", "MyStore", "ta[ble", "Table Name either too short or does not match XML V1.0")]
    public void CheckedMistakeWarnsAndStaysOnLogon(string passphrase, string confirm, string store, string table, string warning)
    {
      FormDriver.Run(driver =>
      {
        driver.Type("textBoxStore", store);
        driver.Type("textBoxItems", table);
        driver.Type("textBoxPasswordConfirm", confirm);
        driver.Login(passphrase);
        Assert.Equal(new[] { warning }, driver.Messages);
        Assert.Equal(0, driver.Get<TabControl>("tabControl1").SelectedIndex);
        Assert.Null(driver.Get<object>("ds"));
        Assert.True(driver.Get<Control>("textBoxPasswordConfirm").Visible);
      });
    }
  }
}
