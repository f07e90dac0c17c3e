/*
 * Drives the store tab's item list. The browse buttons stop at the ends, and leaving the secret
 * box encrypts its text into the row. New and Alter add or rename items and refuse a name that
 * already exists, Delete asks before removing, and the sort and wrap boxes toggle. Each test
 * starts from a fresh store with the three default items.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Common;
using Xunit;

namespace SecurePocketStore.Tests
{
  public class ItemsTest
  {
    [Fact]
    public void BrowseButtonsSelectAndDecryptTheItem()
    {
      FormDriver.Run(driver =>
      {
        driver.Create("correct horse");
        driver.Focus("textBoxSecret");
        // The box gets the focus first so that the later click, which takes the focus, counts as
        // leaving it.
        driver.Type("textBoxSecret", "pin 1111");
        // Each pair is a button and the item expected after it; Next on the last item and Previous
        // on the first stay put.
        string[,] steps = { { "buttonLast", "Third Item" }, { "buttonNext", "Third Item" }, { "buttonPrevious", "Second Item" },
                            { "buttonFirst", "First Item" }, { "buttonPrevious", "First Item" }, { "buttonNext", "Second Item" } };
        for (int step = 0; step < steps.GetLength(0); step++)
        {
          driver.Click(steps[step, 0]);
          Assert.Equal(steps[step, 1], driver.Items.Text);
        }
        // Second Item is selected and holds no secret, so the box is empty.
        Assert.Equal("", driver.Text("textBoxSecret"));
        // Selecting by index, without a button, also decrypts the First Item secret.
        driver.Items.SelectedIndex = 0;
        Assert.Equal("pin 1111", driver.Text("textBoxSecret"));
        Assert.Empty(driver.Messages);
      });
    }

    [Fact]
    public void LeavingTheSecretEncryptsItWithPassphraseAndItemName()
    {
      FormDriver.Run(driver =>
      {
        driver.Create("correct horse");
        driver.Focus("textBoxSecret");
        driver.Type("textBoxSecret", "pin 1111");
        driver.Focus("buttonNext");
        // Column 1 of the first row holds the Base64 ciphertext.
        string data = (string)driver.Get<System.Data.DataSet>("ds").Tables[0].Rows[0][1];
        // The key is the passphrase joined directly to the item name, "correct horseFirst Item",
        // and the clear bytes are UTF-16.
        byte[] clear = Crypto.Decrypt("correct horseFirst Item", Convert.FromBase64String(data));
        Assert.Equal("pin 1111", Encoding.Unicode.GetString(clear));
      });
    }

    [Fact]
    public void NewThenAcceptAddsAndSelectsTheItemAndAnExistingNameIsRefused()
    {
      FormDriver.Run(driver =>
      {
        driver.Create("correct horse");
        driver.Focus("textBoxSecret");
        driver.Type("textBoxSecret", "pin 1111");
        driver.Click("buttonNew");
        Assert.True(driver.Get<Control>("textBoxCombo").Visible);
        Assert.Equal("New Item", driver.Text("textBoxCombo"));
        driver.Type("textBoxCombo", "Bank");
        driver.Click("buttonAlter");
        Assert.False(driver.Get<Control>("textBoxCombo").Visible);
        Assert.Equal("Alter ->", driver.Get<Control>("buttonAlter").Text);
        Assert.Equal(4, driver.Items.Items.Count);
        Assert.Equal("Bank", driver.Items.Text);
        Assert.Empty(driver.Messages);

        driver.Click("buttonFirst");
        driver.Click("buttonNew");
        driver.Type("textBoxCombo", "Second Item");
        // Moving the focus to the secret box is enough to submit the name; the duplicate is
        // refused with a message and no item is added.
        driver.Focus("textBoxSecret");
        Assert.Equal(new[] { "Item with this name exists." }, driver.Messages);
        Assert.Equal(4, driver.Items.Items.Count);
        driver.Click("buttonFirst");
        Assert.Equal("First Item", driver.Items.Text);
        // The refused attempt leaves the First Item secret unchanged.
        Assert.Equal("pin 1111", driver.Text("textBoxSecret"));
      });
    }

    [Fact]
    public void RenamedItemKeepsItsSecretAndExistingNameIsRefused()
    {
      FormDriver.Run(driver =>
      {
        driver.Create("correct horse");
        driver.Focus("textBoxSecret");
        driver.Type("textBoxSecret", "pin 1111");
        // Alter with no name box open shows the current name for editing.
        driver.Click("buttonAlter");
        Assert.Equal("First Item", driver.Text("textBoxCombo"));
        driver.Type("textBoxCombo", "Card");
        driver.Click("buttonAlter");
        Assert.Equal("Card", driver.Items.Text);
        // Going away and back shows that the rename stuck and the item still shows its secret.
        driver.Click("buttonNext");
        driver.Click("buttonFirst");
        Assert.Equal("Card", driver.Items.Text);
        Assert.Equal("pin 1111", driver.Text("textBoxSecret"));
        driver.Click("buttonAlter");
        driver.Type("textBoxCombo", "Third Item");
        driver.Focus("textBoxSecret");
        Assert.Equal(new[] { "Item with this name exists." }, driver.Messages);
        Assert.Equal("Card", driver.Items.Text);
        Assert.Equal(3, driver.Items.Items.Count);
      });
    }

    [Fact]
    public void DeleteRemovesOnYesKeepsOnNoAndOffersNewItemWhenEmpty()
    {
      FormDriver.Run(driver =>
      {
        driver.Create("correct horse");
        driver.Click("buttonNext");
        driver.Focus("textBoxSecret");
        driver.Type("textBoxSecret", "pin 2222");
        driver.Click("buttonFirst");
        // Each Click queues the answers for the confirmation box; No keeps all three items.
        driver.Click("buttonDelete", DialogResult.No);
        Assert.Equal(3, driver.Items.Items.Count);
        driver.Click("buttonDelete", DialogResult.Yes);
        // After the first item is deleted, the next one is selected and its secret shown.
        Assert.Equal("Second Item", driver.Items.Text);
        Assert.Equal("pin 2222", driver.Text("textBoxSecret"));
        driver.Click("buttonDelete", DialogResult.Yes);
        Assert.Equal(1, driver.Items.Items.Count);
        Assert.Equal("Third Item", driver.Items.Text);
        // Deleting the last item takes two Yes answers: one confirms the delete, the other accepts
        // the offer to create an item, which opens the name box with "New Item".
        driver.Click("buttonDelete", DialogResult.Yes, DialogResult.Yes);
        Assert.Equal("The list of secrets is empty. Create a new item?", driver.Messages[driver.Messages.Count - 1]);
        Assert.Equal(1, driver.Items.Items.Count);
        Assert.Equal("New Item", driver.Text("textBoxCombo"));
        driver.Type("textBoxCombo", "Mail");
        driver.Click("buttonAlter");
        Assert.Equal("Mail", driver.Items.Text);
      });
    }

    [Fact]
    public void SortKeepsTheSelectedItemAndWrapToggles()
    {
      FormDriver.Run(driver =>
      {
        driver.Create("correct horse");
        driver.Click("buttonNew");
        driver.Type("textBoxCombo", "Bank");
        driver.Click("buttonAlter");
        driver.Click("buttonFirst");
        driver.Click("buttonNext");
        Assert.Equal("Second Item", driver.Items.Text);
        // Setting CheckState runs the sort handler without a click. Bank moves to the front, so
        // Second Item moves to index 2 and stays selected.
        driver.Get<CheckBox>("checkBoxSort").CheckState = CheckState.Checked;
        Assert.Equal("Bank", driver.Items.GetItemText(driver.Items.Items[0]));
        Assert.Equal("Second Item", driver.Items.Text);
        Assert.Equal(2, driver.Items.SelectedIndex);
        // Unchecking restores insertion order, with Bank back at the end.
        driver.Get<CheckBox>("checkBoxSort").CheckState = CheckState.Unchecked;
        Assert.Equal("Bank", driver.Items.GetItemText(driver.Items.Items[3]));
        Assert.Equal("Second Item", driver.Items.Text);
        // The wrap box drives the secret box's WordWrap.
        driver.Get<CheckBox>("checkBoxWrap").CheckState = CheckState.Unchecked;
        Assert.False(driver.Get<TextBox>("textBoxSecret").WordWrap);
        driver.Get<CheckBox>("checkBoxWrap").CheckState = CheckState.Checked;
        Assert.True(driver.Get<TextBox>("textBoxSecret").WordWrap);
      });
    }
  }
}
