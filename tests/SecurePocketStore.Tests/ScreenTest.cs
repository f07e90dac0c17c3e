/*
 * Checks the layout. The store tab cannot be selected before a store is unlocked. In a 240x320
 * portrait form, the stub input panel's 80-pixel height is taken from the tabs while the secret
 * box has focus, but not in landscape.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace SecurePocketStore.Tests
{
  public class ScreenTest
  {
    [Fact]
    public void StoreTabStaysClosedUntilAStoreIsUnlocked()
    {
      FormDriver.Run(driver =>
      {
        driver.Get<TabControl>("tabControl1").SelectedIndex = 1;
        Assert.Equal(0, driver.Get<TabControl>("tabControl1").SelectedIndex);
      });
    }

    [Fact]
    public void InputPanelShrinksTheTabsInPortraitOnly()
    {
      FormDriver.Run(driver =>
      {
        driver.Create("correct horse");
        TabControl tabs = driver.Get<TabControl>("tabControl1");
        driver.Form.Bounds = new Rectangle(0, 0, 240, 320);
        // Form_GotFocus is called after each resize, before the control positions are checked.
        driver.Call("Form_GotFocus");
        Assert.Equal(new Point(172, 168), driver.Get<Control>("buttonNew").Location);
        driver.Focus("textBoxSecret");
        // 320 minus the panel's 80 gives 240.
        Assert.Equal(240, tabs.Height);
        driver.Focus("buttonNext");
        Assert.Equal(320, tabs.Height);

        driver.Form.Bounds = new Rectangle(0, 0, 320, 240);
        driver.Call("Form_GotFocus");
        Assert.Equal(304, driver.Get<Control>("textBoxSecret").Width);
        Assert.Equal(new Point(240, 4), driver.Get<Control>("buttonNew").Location);
        driver.Focus("textBoxSecret");
        Assert.Equal(320, tabs.Height);
      });
    }
  }
}
