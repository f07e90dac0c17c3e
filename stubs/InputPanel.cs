// Stand-in for Microsoft.WindowsCE.Forms.InputPanel, the soft input panel of a Windows CE device,
// which exists only on the device. It keeps Enabled, raises EnabledChanged when the value changes,
// and its Bounds is the panel on a 240x320 screen: 240 wide, 80 high, at the bottom.
namespace Microsoft.WindowsCE.Forms
{
  using System;
  using System.Drawing;

  public class InputPanel
  {
    private bool enabled;

    public event EventHandler EnabledChanged;

    public bool Enabled
    {
      get
      {
        return enabled;
      }
      set
      {
        if (enabled != value)
        {
          enabled = value;
          if (EnabledChanged != null)
          {
            EnabledChanged(this, EventArgs.Empty);
          }
        }
      }
    }

    public Rectangle Bounds
    {
      get
      {
        return new Rectangle(0, 240, 240, 80);
      }
    }
  }
}
