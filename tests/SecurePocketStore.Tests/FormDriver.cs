using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using SecurePocketStore;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SecurePocketStore.Tests
{
  /// <summary>
  /// Runs PocketInit as Main does, shown in a fresh temporary working folder, and drives it by its
  /// own controls and handlers. Message boxes are answered from Answers (OK when empty) and their
  /// texts collected in Messages.
  /// </summary>
  public sealed class FormDriver : IDisposable
  {
    public const string StoreFile = "\\My Documents\\Personal\\StrongStore.enc";
    public const string StoreIvFile = "\\My Documents\\Personal\\StrongStore.env";
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    public readonly Queue<DialogResult> Answers = new Queue<DialogResult>();
    public readonly List<string> Messages = new List<string>();
    public PocketInit Form;
    private readonly string folder;
    private readonly string oldFolder;
    private readonly System.Windows.Forms.Timer answering = new System.Windows.Forms.Timer();

    /// <summary>Runs a test on a thread of its own, so that no quit message of an earlier form reaches it.</summary>
    public static void Run(Action<FormDriver> test)
    {
      Exception failure = null;
      Thread thread = new Thread(() =>
      {
        try
        {
          using (FormDriver driver = new FormDriver())
          {
            test(driver);
          }
        }
        catch (Exception e)
        {
          failure = e;
        }
      });
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
      thread.Join();
      if (failure != null)
      {
        ExceptionDispatchInfo.Capture(failure).Throw();
      }
    }

    private FormDriver()
    {
      oldFolder = Environment.CurrentDirectory;
      folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
      Directory.CreateDirectory(folder);
      Environment.CurrentDirectory = folder;
      answering.Interval = 20;
      answering.Tick += AnswerMessageBox;
      answering.Start();
      Start();
    }

    /// <summary>Opens a new form on the same folder, as a new start of the program.</summary>
    public void Start()
    {
      StopTimer();
      Form = new PocketInit();
      Form.Show();
      Application.DoEvents();
    }

    public T Get<T>(string field)
    {
      return (T)typeof(PocketInit).GetField(field, Private).GetValue(Form);
    }

    public void Set(string field, object value)
    {
      typeof(PocketInit).GetField(field, Private).SetValue(Form, value);
    }

    public string Text(string textBox)
    {
      return Get<Control>(textBox).Text;
    }

    public void Type(string textBox, string text)
    {
      Get<Control>(textBox).Text = text;
    }

    /// <summary>Calls a handler of the form, such as buttonLogin_Click, as its event does.</summary>
    public void Call(string handler)
    {
      typeof(PocketInit).GetMethod(handler, Private).Invoke(Form, new object[] { Form, EventArgs.Empty });
      Application.DoEvents();
    }

    /// <summary>Clicks a button as a user does under Mono: the button takes the focus first.</summary>
    public void Click(string button, params DialogResult[] answers)
    {
      Focus(button);
      foreach (DialogResult answer in answers)
      {
        Answers.Enqueue(answer);
      }
      Get<Button>(button).PerformClick();
      Application.DoEvents();
    }

    public void Focus(string control)
    {
      Get<Control>(control).Focus();
      Application.DoEvents();
    }

    /// <summary>Creates a new store with the given passphrase and a valid store and table name.</summary>
    public void Create(string passphrase)
    {
      Type("textBoxPasswordConfirm", passphrase);
      Login(passphrase);
    }

    public void Login(string passphrase)
    {
      Type("textBoxPassword", passphrase);
      Call("buttonLogin_Click");
    }

    public ComboBox Items
    {
      get { return Get<ComboBox>("comboBoxItems"); }
    }

    private void AnswerMessageBox(object sender, EventArgs e)
    {
      foreach (Form box in Application.OpenForms)
      {
        FieldInfo text = box.GetType().GetField("msgbox_text", Private);
        if (text != null && box.Visible && box.DialogResult == DialogResult.None)
        {
          Messages.Add((string)text.GetValue(box));
          box.DialogResult = Answers.Count > 0 ? Answers.Dequeue() : DialogResult.OK;
          return;
        }
      }
    }

    private void StopTimer()
    {
      if (Form != null)
      {
        Get<System.Threading.Timer>("threadingTimer").Change(Timeout.Infinite, Timeout.Infinite);
      }
    }

    public void Dispose()
    {
      StopTimer();
      answering.Dispose();
      if (!Form.IsDisposed)
      {
        Form.Close();
      }
      Application.DoEvents();
      Environment.CurrentDirectory = oldFolder;
      Directory.Delete(folder, true);
    }
  }
}
