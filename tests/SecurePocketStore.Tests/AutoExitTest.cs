/*
 * Checks the idle countdown. The label starts at 02:30, and a click resets the autoExit field to
 * 150000. When the field reaches zero, the form saves the typed secret and closes, and a fresh
 * start shows that secret again.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

namespace SecurePocketStore.Tests
{
  public class AutoExitTest
  {
    [Fact]
    public void AtZeroTheShownSecretIsSavedAndTheProgramCloses()
    {
      FormDriver.Run(driver =>
      {
        driver.Create("correct horse");
        Assert.Equal("02:30", driver.Text("labelTimeLeft"));
        driver.Set("autoExit", 15000);
        driver.Click("buttonNext");
        Assert.Equal(150000, driver.Get<int>("autoExit"));
        driver.Type("textBoxSecret", "pin 2222");
        // Setting zero lets the next timer tick act.
        driver.Set("autoExit", 0);
        Stopwatch waited = Stopwatch.StartNew();
        // Pumps messages for up to 16 seconds so the form's timer can fire and dispose the form.
        while (!driver.Form.IsDisposed && waited.ElapsedMilliseconds < 16000)
        {
          Application.DoEvents();
          System.Threading.Thread.Sleep(20);
        }
        Assert.True(driver.Form.IsDisposed);

        driver.Start();
        driver.Login("correct horse");
        driver.Click("buttonNext");
        Assert.Equal("pin 2222", driver.Text("textBoxSecret"));
      });
    }
  }
}
