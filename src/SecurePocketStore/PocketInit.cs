/*
 * Keeps a passphrase-protected list of named secrets in one encrypted file and shows it on two tab
 * pages, Logon and Store. On load the form picks a folder and passes the file paths to
 * EnhancedCrypto. If no file exists yet, the Logon page also asks for a confirmed passphrase and
 * for new store and table names. Logon either reads the decrypted XML into a DataSet, taking its
 * element names from the XML itself, or builds a new DataSet with three placeholder rows; the
 * combo box is bound to a DataView over that table. Each secret stays encrypted in its row, and
 * the row's name is assigned to ItemPassword before each encrypt or decrypt. A threading timer
 * counts down an inactivity budget that most user actions reset, and at zero it saves and exits on
 * the UI thread.
 */
using System;
using System.Drawing;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.Text.RegularExpressions;
using System.Text;
using System.Data;

namespace SecurePocketStore
{
  /// <summary>
  /// Main form of the secure store.
  /// </summary>
  public class PocketInit : System.Windows.Forms.Form
  {
    // Path to the secure store
    private const string folderPersonal = "\\My Documents\\Personal";
    private const string folderPrivat   = "\\My Documents\\Privat";
    /// <summary>
    /// File names joined to whichever folder checkPrivateFolders picks; the second one is handed to
    /// EnhancedCrypto as StoreIv.
    /// </summary>
    private const string fileStoreName  = "StrongStore.enc";
    private const string fileStoreNameIv= "StrongStore.env";
    /// <summary>
    /// Full paths set by checkPrivateFolders during Load; they stay null before that.
    /// </summary>
    private string fileStore            = null;
    private string fileStoreIv          = null;
    private const string newItemName    = "New Item";
    private const string labelAccept    = "Accept";
    private const string labelAlter     = "Alter ->";
    private const string labelChange    = "Change";
    private const string labelLogon     = "Logon";

    /// <summary>
    /// Element names of the data set: the root, the table, the name column and the data column.
    /// Logon replaces them, either with names read from the decrypted XML or with names derived
    /// from the typed store and table names, and every table and column lookup below goes through
    /// them.
    /// </summary>
    private string STORE = "MyStore";
    private string SECRETS = "Secrets";
    private string NAME = "SecretName";
    private string DATA = "SecretData";
    private const string messageWeakPassword  = "Passphrase too short. At least 7 characters are required.";
    private const string titleWeakPassword    = "Weak passphrase";
    private const string messageMismatch  = "Passphrases do not match.";
    private const string titleMismatch    = "Passphrase mismatch";
    private const string messageEmpty     = "The list of secrets is empty. Create a new item?";
    private const string titleEmpty       = "Empty list";
    private const string messageDelete    = "Do you really want to delete the currently selected Item?";
    private const string titleDelete      = "Delete Item";
    private const string messageWarning   = "Number of attempts remaining: ";
    private const string titleWarning     = "Wrong Passphrase";
    private const string messageTerminate = "Due to unauthorized acces, data file has been destroyed.";
    private const string titleTerminate   = "Terminating";
    private const string titleWeak        = "Weak name";
    private const string messageDataSetError = "Cannot create Xml Data-Structure. Probably the read-in data are corrupt.";
    private const string messageExists        = "Item with this name exists.";
    private const string titleExists          = "Item exists";
    private const string messageWrongStore    = "Store Name either too short or does not match XML V1.0";
    private const string messageWrongItems    = "Table Name either too short or does not match XML V1.0";

    private EnhancedCrypto enhancedCrypto;
    private Regex namePattern;
    private System.Threading.Timer threadingTimer;
    /// <summary>
    /// Counts logons whose decrypted stream comes back empty; when it reaches zero the store file
    /// is deleted.
    /// </summary>
    private const int defaultAttemptsValue = 5;
    private int attemptsRemaining = defaultAttemptsValue;
    private const int defaultExpiredValue  = 10;
    /// <summary>
    /// autoExit is the inactivity time left, in milliseconds: 10 × 15000 = 150000, that is 150
    /// seconds. Each timer tick subtracts 15000, and user actions reset it to the full value.
    /// </summary>
    private const int timerInterval = 15000; //in milliseconds
    private int autoExit;
    private DataSet ds;
    private DataView viewBox;
    /// <summary>
    /// While true, comboBoxItems_SelectedIndexChanged ignores selection changes, so list updates
    /// caused by loading, adding or renaming rows do not decrypt into the secret box.
    /// </summary>
    private bool selectedIndexChangedRefuse;
    /// <summary>
    /// Set by New so that ending the name edit adds a row instead of renaming the selected one.
    /// </summary>
    private bool startAddingNewRecord;
    private System.Windows.Forms.TabControl tabControl1;
    private System.Windows.Forms.TabPage tabPageStore;
    private System.Windows.Forms.TabPage tabPageOptions;
    private System.Windows.Forms.Label labelPassword;
    private System.Windows.Forms.TextBox textBoxPassword;
    private System.Windows.Forms.Button buttonLogin;
    private System.Windows.Forms.Label labelSecret;
    private System.Windows.Forms.TextBox textBoxSecret;
    private System.Windows.Forms.Button buttonPrevious;
    private System.Windows.Forms.Button buttonNew;
    private System.Windows.Forms.TextBox textBoxPasswordConfirm;
    private System.Windows.Forms.Label labelPasswordConfirm;
    private System.Windows.Forms.TextBox textBoxCombo;
    private System.Windows.Forms.Button buttonAlter;
    private System.Windows.Forms.Label labelConfirmHint;
    private System.Windows.Forms.Button buttonDelete;
    private System.Windows.Forms.Button buttonSave;
    private System.Windows.Forms.Button buttonNext;
    private System.Windows.Forms.Button buttonFirst;
    private System.Windows.Forms.Button buttonLast;
    private System.Windows.Forms.Button buttonChangePassword;
    private System.Windows.Forms.CheckBox checkBoxSort;
    private Microsoft.WindowsCE.Forms.InputPanel inputPanel1;
    private System.Windows.Forms.MainMenu mainMenu1;
    private System.Windows.Forms.Label labelStore;
    private System.Windows.Forms.TextBox textBoxStore;
    private System.Windows.Forms.TextBox textBoxItems;
    private System.Windows.Forms.Label labelName;
    private System.Windows.Forms.PictureBox pictureBox1;
    private System.Windows.Forms.Label labelTimeLeft;
    private System.Windows.Forms.Label labelAutoExit;
    private System.Windows.Forms.CheckBox checkBoxWrap;
    private System.Windows.Forms.Button buttonClose;
    private System.Windows.Forms.ComboBox comboBoxItems;

    /// <summary>
    /// Set by Form_GotFocus; inputPanel1_EnabledChanged resizes the tab control only while this is
    /// true.
    /// </summary>
    private bool portraitMode = true;

    /// <summary>
    /// Construct the form, the button and the entry text box.
    /// </summary>
    public PocketInit()
    {
      // Required for Win Form Designer support
      InitializeComponent();
      // Only the first three characters are checked: a letter or underscore, then two of letters,
      // digits or underscore.
      namePattern       = new Regex(@"([a-zA-Z]|_){1}([a-zA-Z0-9]|_){2}"); // Writers can do first character upper and lower case.
      attemptsRemaining = defaultAttemptsValue;
      // Shows the plain count until the first timer tick replaces it with the mm:ss form.
      labelTimeLeft.Text = defaultExpiredValue.ToString();
      autoExit          = defaultExpiredValue * timerInterval;
      selectedIndexChangedRefuse = false;
      startAddingNewRecord      = false;
      enhancedCrypto    = new EnhancedCrypto();
      System.Threading.AutoResetEvent autoEvent =
      new System.Threading.AutoResetEvent(true);
      System.Threading.TimerCallback timerDelegate =
      new System.Threading.TimerCallback(ThreadingTimerEventProcessor);
      // A due time of Infinite keeps the timer idle until buttonLogin_Click starts it with
      // Change(0, timerInterval) after a successful logon. The AutoResetEvent is passed only as
      // the state object, and the callback does not read it.
      threadingTimer    = new System.Threading.Timer(timerDelegate,
                          autoEvent, System.Threading.Timeout.Infinite, timerInterval);
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      // make sure that secrets do not remain in Memory
      if (textBoxSecret.Text.Length > 0)
      {
        // Builds a string of 'A' characters as long as the secret, which replaces the displayed
        // text while the box is hidden.
        StringBuilder overwrite = new StringBuilder(textBoxSecret.Text.Length);
        for (int i = 0; i < textBoxSecret.Text.Length; i++)
        {
          overwrite.Append('A');
        }
        textBoxSecret.Visible = false;
        textBoxSecret.Text = textBoxSecret.Text.Replace(textBoxSecret.Text,overwrite.ToString());
        textBoxSecret.Text.Remove(0,textBoxSecret.Text.Length);
      }

      // clean up keys from memory
      enhancedCrypto.CleanUp();

      // clean up records from memory
      if (ds != null)
      {
        // Clear removes the rows from every table but keeps the schema.
        ds.Clear();
      }

      // drop
      if( disposing )
      {
        // The base form is disposed only when disposing is true; CloseApplication passes false, so
        // only the wiping above runs there.
        base.Dispose( disposing );
      }
    }

    #region Windows Form Designer generated code

    private void InitializeComponent()
    {
      System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(PocketInit));
      this.tabControl1 = new System.Windows.Forms.TabControl();
      this.tabPageOptions = new System.Windows.Forms.TabPage();
      this.pictureBox1 = new System.Windows.Forms.PictureBox();
      this.textBoxItems = new System.Windows.Forms.TextBox();
      this.labelName = new System.Windows.Forms.Label();
      this.labelStore = new System.Windows.Forms.Label();
      this.textBoxStore = new System.Windows.Forms.TextBox();
      this.labelConfirmHint = new System.Windows.Forms.Label();
      this.buttonLogin = new System.Windows.Forms.Button();
      this.labelPasswordConfirm = new System.Windows.Forms.Label();
      this.textBoxPasswordConfirm = new System.Windows.Forms.TextBox();
      this.buttonChangePassword = new System.Windows.Forms.Button();
      this.textBoxPassword = new System.Windows.Forms.TextBox();
      this.labelPassword = new System.Windows.Forms.Label();
      this.tabPageStore = new System.Windows.Forms.TabPage();
      this.checkBoxWrap = new System.Windows.Forms.CheckBox();
      this.labelAutoExit = new System.Windows.Forms.Label();
      this.labelTimeLeft = new System.Windows.Forms.Label();
      this.checkBoxSort = new System.Windows.Forms.CheckBox();
      this.buttonLast = new System.Windows.Forms.Button();
      this.buttonFirst = new System.Windows.Forms.Button();
      this.buttonDelete = new System.Windows.Forms.Button();
      this.textBoxCombo = new System.Windows.Forms.TextBox();
      this.buttonSave = new System.Windows.Forms.Button();
      this.buttonAlter = new System.Windows.Forms.Button();
      this.buttonNew = new System.Windows.Forms.Button();
      this.buttonNext = new System.Windows.Forms.Button();
      this.buttonPrevious = new System.Windows.Forms.Button();
      this.textBoxSecret = new System.Windows.Forms.TextBox();
      this.labelSecret = new System.Windows.Forms.Label();
      this.comboBoxItems = new System.Windows.Forms.ComboBox();
      this.inputPanel1 = new Microsoft.WindowsCE.Forms.InputPanel();
      this.mainMenu1 = new System.Windows.Forms.MainMenu();
      this.buttonClose = new System.Windows.Forms.Button();
      this.tabControl1.Controls.Add(this.tabPageOptions);
      this.tabControl1.Controls.Add(this.tabPageStore);
      // 
      // tabControl1
      // 
      this.tabControl1.SelectedIndex = 0;
      this.tabControl1.Size = new System.Drawing.Size(240, 272);
      this.tabControl1.SelectedIndexChanged += new System.EventHandler(this.tabControl1_SelectedIndexChanged);
      // 
      // tabPageOptions
      // 
      this.tabPageOptions.Controls.Add(this.pictureBox1);
      this.tabPageOptions.Controls.Add(this.textBoxItems);
      this.tabPageOptions.Controls.Add(this.labelName);
      this.tabPageOptions.Controls.Add(this.labelStore);
      this.tabPageOptions.Controls.Add(this.textBoxStore);
      this.tabPageOptions.Controls.Add(this.labelConfirmHint);
      this.tabPageOptions.Controls.Add(this.buttonLogin);
      this.tabPageOptions.Controls.Add(this.labelPasswordConfirm);
      this.tabPageOptions.Controls.Add(this.textBoxPasswordConfirm);
      this.tabPageOptions.Controls.Add(this.buttonChangePassword);
      this.tabPageOptions.Controls.Add(this.textBoxPassword);
      this.tabPageOptions.Controls.Add(this.labelPassword);
      this.tabPageOptions.Location = new System.Drawing.Point(4, 4);
      this.tabPageOptions.Size = new System.Drawing.Size(232, 246);
      this.tabPageOptions.Text = "Logon";
      // 
      // pictureBox1
      // 
      this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
      this.pictureBox1.Location = new System.Drawing.Point(196, 84);
      this.pictureBox1.Size = new System.Drawing.Size(20, 16);
      this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
      // 
      // textBoxItems
      // 
      this.textBoxItems.Location = new System.Drawing.Point(80, 80);
      this.textBoxItems.Size = new System.Drawing.Size(80, 20);
      this.textBoxItems.Text = "MyTable";
      // 
      // labelName
      // 
      this.labelName.Location = new System.Drawing.Point(4, 84);
      this.labelName.Size = new System.Drawing.Size(72, 16);
      this.labelName.Text = "Table Name";
      // 
      // labelStore
      // 
      this.labelStore.Location = new System.Drawing.Point(4, 60);
      this.labelStore.Size = new System.Drawing.Size(68, 16);
      this.labelStore.Text = "Store Name";
      // 
      // textBoxStore
      // 
      this.textBoxStore.Location = new System.Drawing.Point(80, 56);
      this.textBoxStore.Size = new System.Drawing.Size(80, 20);
      this.textBoxStore.Text = "MyStore";
      // 
      // labelConfirmHint
      // 
      this.labelConfirmHint.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular);
      this.labelConfirmHint.ForeColor = System.Drawing.Color.Chocolate;
      this.labelConfirmHint.Location = new System.Drawing.Point(4, 112);
      this.labelConfirmHint.Size = new System.Drawing.Size(212, 16);
      this.labelConfirmHint.Text = "Enter and confirm your passphrase.";
      // 
      // buttonLogin
      // 
      this.buttonLogin.Location = new System.Drawing.Point(168, 56);
      this.buttonLogin.Size = new System.Drawing.Size(52, 24);
      this.buttonLogin.Text = "Login";
      this.buttonLogin.Click += new System.EventHandler(this.buttonLogin_Click);
      // 
      // labelPasswordConfirm
      // 
      this.labelPasswordConfirm.Location = new System.Drawing.Point(4, 28);
      this.labelPasswordConfirm.Size = new System.Drawing.Size(68, 16);
      this.labelPasswordConfirm.Text = "Confirm";
      // 
      // textBoxPasswordConfirm
      // 
      this.textBoxPasswordConfirm.Location = new System.Drawing.Point(80, 28);
      this.textBoxPasswordConfirm.PasswordChar = '#';
      this.textBoxPasswordConfirm.Size = new System.Drawing.Size(140, 20);
      this.textBoxPasswordConfirm.Text = "";
      // 
      // buttonChangePassword
      // 
      this.buttonChangePassword.Location = new System.Drawing.Point(8, 56);
      this.buttonChangePassword.Size = new System.Drawing.Size(128, 24);
      this.buttonChangePassword.Text = "Change Passphrase";
      this.buttonChangePassword.Click += new System.EventHandler(this.buttonChangePassword_Click);
      // 
      // textBoxPassword
      // 
      this.textBoxPassword.Location = new System.Drawing.Point(80, 4);
      this.textBoxPassword.PasswordChar = '#';
      this.textBoxPassword.Size = new System.Drawing.Size(140, 20);
      this.textBoxPassword.Text = "";
      // 
      // labelPassword
      // 
      this.labelPassword.Location = new System.Drawing.Point(4, 4);
      this.labelPassword.Size = new System.Drawing.Size(68, 16);
      this.labelPassword.Text = "Passphrase";
      // 
      // tabPageStore
      // 
      this.tabPageStore.Controls.Add(this.buttonClose);
      this.tabPageStore.Controls.Add(this.checkBoxWrap);
      this.tabPageStore.Controls.Add(this.labelAutoExit);
      this.tabPageStore.Controls.Add(this.labelTimeLeft);
      this.tabPageStore.Controls.Add(this.checkBoxSort);
      this.tabPageStore.Controls.Add(this.buttonLast);
      this.tabPageStore.Controls.Add(this.buttonFirst);
      this.tabPageStore.Controls.Add(this.buttonDelete);
      this.tabPageStore.Controls.Add(this.textBoxCombo);
      this.tabPageStore.Controls.Add(this.buttonSave);
      this.tabPageStore.Controls.Add(this.buttonAlter);
      this.tabPageStore.Controls.Add(this.buttonNew);
      this.tabPageStore.Controls.Add(this.buttonNext);
      this.tabPageStore.Controls.Add(this.buttonPrevious);
      this.tabPageStore.Controls.Add(this.textBoxSecret);
      this.tabPageStore.Controls.Add(this.labelSecret);
      this.tabPageStore.Controls.Add(this.comboBoxItems);
      this.tabPageStore.Location = new System.Drawing.Point(4, 4);
      this.tabPageStore.Size = new System.Drawing.Size(232, 246);
      this.tabPageStore.Text = "Store";
      // 
      // checkBoxWrap
      // 
      this.checkBoxWrap.Checked = true;
      this.checkBoxWrap.CheckState = System.Windows.Forms.CheckState.Checked;
      this.checkBoxWrap.Location = new System.Drawing.Point(112, 208);
      this.checkBoxWrap.Size = new System.Drawing.Size(108, 16);
      this.checkBoxWrap.Text = "Word Wrap";
      this.checkBoxWrap.CheckStateChanged += new System.EventHandler(this.checkBoxWrap_CheckStateChanged);
      // 
      // labelAutoExit
      // 
      this.labelAutoExit.Location = new System.Drawing.Point(32, 228);
      this.labelAutoExit.Size = new System.Drawing.Size(160, 16);
      this.labelAutoExit.Text = "Minutes left before autoexit: ";
      this.labelAutoExit.TextAlign = System.Drawing.ContentAlignment.TopRight;
      // 
      // labelTimeLeft
      // 
      this.labelTimeLeft.Location = new System.Drawing.Point(196, 228);
      this.labelTimeLeft.Size = new System.Drawing.Size(36, 16);
      // 
      // checkBoxSort
      // 
      this.checkBoxSort.Location = new System.Drawing.Point(112, 192);
      this.checkBoxSort.Size = new System.Drawing.Size(108, 16);
      this.checkBoxSort.Text = "Sort Items";
      this.checkBoxSort.CheckStateChanged += new System.EventHandler(this.checkBoxSort_CheckStateChanged);
      // 
      // buttonLast
      // 
      this.buttonLast.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
      this.buttonLast.Location = new System.Drawing.Point(200, 28);
      this.buttonLast.Size = new System.Drawing.Size(28, 20);
      this.buttonLast.Text = ">|";
      this.buttonLast.Click += new System.EventHandler(this.buttonLast_Click);
      // 
      // buttonFirst
      // 
      this.buttonFirst.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
      this.buttonFirst.Location = new System.Drawing.Point(100, 28);
      this.buttonFirst.Size = new System.Drawing.Size(28, 20);
      this.buttonFirst.Text = "|<";
      this.buttonFirst.Click += new System.EventHandler(this.buttonFirst_Click);
      // 
      // buttonDelete
      // 
      this.buttonDelete.Location = new System.Drawing.Point(112, 168);
      this.buttonDelete.Size = new System.Drawing.Size(56, 20);
      this.buttonDelete.Text = "Delete";
      this.buttonDelete.Click += new System.EventHandler(this.buttonDelete_Click);
      // 
      // textBoxCombo
      // 
      this.textBoxCombo.Location = new System.Drawing.Point(100, 4);
      this.textBoxCombo.Size = new System.Drawing.Size(128, 20);
      this.textBoxCombo.Text = "";
      this.textBoxCombo.Visible = false;
      this.textBoxCombo.LostFocus += new System.EventHandler(this.textBoxCombo_LostFocus);
      // 
      // buttonSave
      // 
      this.buttonSave.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
      this.buttonSave.Location = new System.Drawing.Point(4, 168);
      this.buttonSave.Size = new System.Drawing.Size(100, 20);
      this.buttonSave.Text = "Save && Close";
      this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
      // 
      // buttonAlter
      // 
      this.buttonAlter.Location = new System.Drawing.Point(24, 4);
      this.buttonAlter.Size = new System.Drawing.Size(68, 20);
      this.buttonAlter.Text = "Alter ->";
      this.buttonAlter.Click += new System.EventHandler(this.buttonAlter_Click);
      // 
      // buttonNew
      // 
      this.buttonNew.Location = new System.Drawing.Point(172, 168);
      this.buttonNew.Size = new System.Drawing.Size(56, 20);
      this.buttonNew.Text = "New";
      this.buttonNew.Click += new System.EventHandler(this.buttonNew_Click);
      // 
      // buttonNext
      // 
      this.buttonNext.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
      this.buttonNext.Location = new System.Drawing.Point(168, 28);
      this.buttonNext.Size = new System.Drawing.Size(28, 20);
      this.buttonNext.Text = ">";
      this.buttonNext.Click += new System.EventHandler(this.buttonNext_Click);
      // 
      // buttonPrevious
      // 
      this.buttonPrevious.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
      this.buttonPrevious.Location = new System.Drawing.Point(132, 28);
      this.buttonPrevious.Size = new System.Drawing.Size(28, 20);
      this.buttonPrevious.Text = "<";
      this.buttonPrevious.Click += new System.EventHandler(this.buttonPrevious_Click);
      // 
      // textBoxSecret
      // 
      this.textBoxSecret.BackColor = System.Drawing.Color.Moccasin;
      this.textBoxSecret.Location = new System.Drawing.Point(4, 52);
      this.textBoxSecret.Multiline = true;
      this.textBoxSecret.ScrollBars = System.Windows.Forms.ScrollBars.Both;
      this.textBoxSecret.Size = new System.Drawing.Size(224, 104);
      this.textBoxSecret.Text = "";
      this.textBoxSecret.LostFocus += new System.EventHandler(this.textBoxSecret_LostFocus);
      this.textBoxSecret.GotFocus += new System.EventHandler(this.textBoxSecret_GotFocus);
      this.textBoxSecret.TextChanged += new System.EventHandler(this.textBoxSecret_TextChanged);
      // 
      // labelSecret
      // 
      this.labelSecret.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold);
      this.labelSecret.ForeColor = System.Drawing.Color.DarkGoldenrod;
      this.labelSecret.Location = new System.Drawing.Point(8, 36);
      this.labelSecret.Size = new System.Drawing.Size(64, 16);
      this.labelSecret.Text = "Secret:";
      // 
      // comboBoxItems
      // 
      this.comboBoxItems.Location = new System.Drawing.Point(100, 4);
      this.comboBoxItems.Size = new System.Drawing.Size(128, 21);
      this.comboBoxItems.SelectedIndexChanged += new System.EventHandler(this.comboBoxItems_SelectedIndexChanged);
      // 
      // inputPanel1
      // 
      this.inputPanel1.EnabledChanged += new System.EventHandler(this.inputPanel1_EnabledChanged);
      // 
      // buttonClose
      // 
      this.buttonClose.Location = new System.Drawing.Point(4, 196);
      this.buttonClose.Size = new System.Drawing.Size(100, 20);
      this.buttonClose.Text = "Close Only";
      this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
      // 
      // SecurePocketStore
      // 
      this.Controls.Add(this.tabControl1);
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.Menu = this.mainMenu1;
      this.Text = "Secure Store";
      this.GotFocus += new System.EventHandler(this.Form_GotFocus);
      this.Load += new System.EventHandler(this.PocketInit_Load);

    }

    #endregion

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    static void Main()
    {
      Application.Run(new PocketInit());
    }
    // Displays the timeleft until terminating after inactivity.
    public void DisplayTimeLeft(object o, EventArgs e)
    {
      // Worked example: autoExit 150000 gives time 150, minutes 2, and seconds 150 % 120 = 30,
      // shown as 02:30. At 45000, minutes is 0, so the else branch avoids a modulo by zero and
      // shows 00:45.
      int time = autoExit / 1000; //Convert to seconds

      int minutes = time/60;
      int seconds;
      if (minutes != 0)
      {
        seconds = time % (minutes * 60);
      }
      else
      {
        seconds = time;
      }
      labelTimeLeft.Text = String.Format("{0,-2:00}:{1,-2:00}",minutes, seconds);
    }

    // Saves the store and closes the Form due to inactivity
    public void CloseApplication(object o, EventArgs e)
    {
      // The secret currently shown is encrypted back into its row before the data set is
      // written, so edits not yet committed by a focus change are still saved.
      saveSecret();
      // Writes the whole data set through EnhancedCrypto to the store file set in
      // checkPrivateFolders.
      enhancedCrypto.WriteEncryptedDataToFile(ds);
      // Passing false wipes the secret box, calls CleanUp on the crypto object and clears the rows
      // without disposing the base form.
      Dispose(false);
      Application.Exit();
    }

    /// <summary>
    /// Shared by both close buttons: Dispose(true) wipes the secret and the rows and disposes the
    /// form, then the application exits. Nothing is written here, so Close Only drops unsaved
    /// changes.
    /// </summary>
    private void freeAndCloseApplication()
    {
      Dispose(true);
      Close();
      Application.Exit();
    }

    // The ThreadingTimerEventProcessor method contains the code that we
    // want to execute each time the threadingTimer is invoked.
    private void ThreadingTimerEventProcessor(Object state)
    {
      // Let the Label display the remaining time
      Invoke(new EventHandler(DisplayTimeLeft));

      // If there is no user interaction, close the Form
      if (autoExit <= 0)
      {
        // Prevents all instances of the timer
        // from running past the specified timeout

        threadingTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        // The store is saved and the form closed through Invoke, so that the controls, the data
        // set, Dispose and Application.Exit are touched only on the UI thread.
        Invoke(new EventHandler(CloseApplication));
      }

      else
      {
        // Update the Counter
        autoExit -= timerInterval;
      }
    }

    /// <summary>
    /// Re-encrypts the secret box into the row named by the combo text, with that name as
    /// ItemPassword. It runs when the secret box loses focus and before the automatic exit; if no
    /// row has that name, nothing is stored.
    /// </summary>
    private void saveSecret()
    {
      if (enhancedCrypto != null)
      {
        enhancedCrypto.ItemPassword = comboBoxItems.Text;
        // Rows.Find needs the primary key that createDataSet sets on the name column.
        if(ds!=null && ds.Tables[SECRETS].Rows.Count > 0)
        {
          DataRow row = ds.Tables[SECRETS].Rows.Find(comboBoxItems.Text);
          // No row is selected while a new item is named, or after its name was refused.
          if (row != null)
          {
            row[DATA]=enhancedCrypto.EncryptBase64Data(textBoxSecret.Text);
          }
        }
      }
    }

    /// <summary>
    /// Picks the store folder: Personal first, then Privat, otherwise it creates Personal. It sets
    /// both file paths on EnhancedCrypto. When there is no store file it also shows the confirm
    /// field and the name boxes, filled with random default names. IO and access errors are shown
    /// and the form closes.
    /// </summary>
    private void checkPrivateFolders()
    {
      try
      {
        if (Directory.Exists(folderPersonal))
        {
          fileStore   = folderPersonal + "\\" + fileStoreName;
          fileStoreIv = folderPersonal + "\\" + fileStoreNameIv;
        }
        else if (Directory.Exists(folderPrivat))
        {
          fileStore   = folderPrivat + "\\" + fileStoreName;
          fileStoreIv = folderPrivat + "\\" + fileStoreNameIv;
        }
        else // normally we must not reach default
        {
          Directory.CreateDirectory(folderPersonal);
          fileStore = folderPersonal + "\\" + fileStoreName;
          fileStoreIv = folderPersonal + "\\" + fileStoreNameIv;
        }

        enhancedCrypto.Store   = fileStore;
        enhancedCrypto.StoreIv = fileStoreIv;

        // Shows the Login button and passphrase box and hides Change Passphrase.
        setVisiblePassword(true);

        bool storeExists = File.Exists(fileStore);
        // The confirm field and the store and table name boxes appear only when a new store will
        // be created.
        setVisible(!storeExists);

        // no data-file created before
        if (!storeExists)
        {
          // Seeded from the clock and used only to vary the default names. Next(3,6) yields
          // lengths of 3 to 5 bytes, and Next(48,125) yields byte values from 48 to 124.
          Random generator = new Random((int) DateTime.Now.Ticks);
          int sizeStore = generator.Next(3,6);
          int sizeTable = generator.Next(3,6);
          byte[] storeBytes = new byte[sizeStore];
          byte[] tableBytes = new byte[sizeTable];
          int index;
          for(index = 0; index < sizeStore; index++)
          {
            storeBytes[index] = (byte) generator.Next(48,125);
          }
          for(index = 0; index < sizeTable; index++)
          {
            tableBytes[index] = (byte) generator.Next(48,125);
          }

          // Puts an upper-case letter in front of the store name (Next(65,90) gives 'A' to 'Y')
          // and a lower-case letter in front of the table name ('a' to 'y'), so the first
          // character satisfies namePattern.
          textBoxStore.Text = Convert.ToChar(generator.Next(65,90)) + Convert.ToBase64String(storeBytes,0,storeBytes.Length);
          textBoxItems.Text = Convert.ToChar(generator.Next(97,122)) + Convert.ToBase64String(tableBytes,0,tableBytes.Length);

          // Base64 may produce '/', '+' and '=', which are not allowed in XML element names, so
          // they are replaced or dropped. For example, 'Kc3J+dA==' becomes 'Kc3JYdA'.
          String replace = textBoxStore.Text;
          replace = replace.Replace("/","_");
          replace = replace.Replace("+","Y");
          replace = replace.Replace("=","");
          textBoxStore.Text = replace;

          replace = textBoxItems.Text;
          replace = replace.Replace("/","x");
          replace = replace.Replace("+","_");
          replace = replace.Replace("=","");
          textBoxItems.Text = replace;
        }

        // preset focus on Login page
        tabControl1.SelectedIndex=0;
      }
      catch (IOException eIO)
      {
        MessageBox.Show(eIO.Message, "Exception",MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
        // Closing from inside the Load handler ends the form before anything can be entered.
        this.Close();
      }
      catch(UnauthorizedAccessException eUn)
      {
        MessageBox.Show(eUn.Message, "Exception",MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
        this.Close();
      }
    }

    /// <summary>
    /// Shows or hides the passphrase group and the confirm group together; Change Passphrase always
    /// gets the opposite state of the passphrase group.
    /// </summary>
    private void setVisiblePasswords(bool visible)
    {
      setVisiblePassword(visible);
      setVisiblePasswordConfirm(visible);
    }

    private void setVisiblePassword(bool visible)
    {
      buttonLogin.Visible = visible;
      buttonChangePassword.Visible = !visible;
      labelPassword.Visible = visible;
      textBoxPassword.Visible = visible;
    }

    private void setVisiblePasswordConfirm(bool visible)
    {
      labelPasswordConfirm.Visible = visible;
      textBoxPasswordConfirm.Visible = visible;
      labelConfirmHint.Visible = visible;
    }

    private void setVisibleStrongStoreName(bool visible)
    {
      textBoxStore.Visible = visible;
      textBoxItems.Visible = visible;
      labelStore.Visible = visible;
      labelName.Visible = visible;
    }

    /// <summary>
    /// The confirm field and the name boxes go together, because both are needed only when no store
    /// file exists.
    /// </summary>
    private void setVisible(bool visible)
    {
      setVisiblePasswordConfirm(visible);
      setVisibleStrongStoreName(visible);
    }

    /// <summary>
    /// Builds an empty data set with one table of two string columns, named from the current
    /// element names and keyed on the name column. It binds the combo box to a DataView of that
    /// table, so the list shows names and SelectedValue is the encrypted data. If any name is
    /// empty, it shows an error and returns false.
    /// </summary>
    private bool createDataSet()
    {
      if (STORE.Length > 0 && SECRETS.Length > 0 && NAME.Length > 0
        && DATA.Length > 0)
      {
        ds = new DataSet(STORE);
        DataTable storeTable = new DataTable(SECRETS);
        storeTable.Columns.Add(NAME, typeof(String));
        storeTable.Columns.Add(DATA, typeof(String));
        DataColumn[] PrimaryKeyColumns = new DataColumn[1];
        PrimaryKeyColumns[0]=storeTable.Columns[NAME];
        // The key lets Find and Contains work by item name, and it makes the table reject
        // duplicate names.
        storeTable.PrimaryKey = PrimaryKeyColumns;
        ds.Tables.Add(storeTable);
        viewBox = new DataView(ds.Tables[SECRETS]);

        // initialize a new combobox when switching between different stores
        // and lower overhead
        comboBoxItems.Items.Clear();
        // Binding to the view makes later row adds, removals and renames appear in the list
        // without refilling it.
        comboBoxItems.DataSource = viewBox;
        comboBoxItems.DisplayMember=NAME;
        comboBoxItems.ValueMember=DATA;
        viewBox.AllowEdit=true;
        return true;
      }
      else
      {
        MessageBox.Show(messageDataSetError, "Error",MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
        return false;
      }
    }

    /// <summary>
    /// Seeds three placeholder items with empty data. Empty data makes the selection handler show
    /// an empty box instead of calling the decryptor.
    /// </summary>
    private bool initializeDataSetRows()
    {
      DataRow row = ds.Tables[SECRETS].NewRow();
      row[NAME] = "First Item";
      row[DATA] = "";
      ds.Tables[SECRETS].Rows.Add(row);

      row = ds.Tables[SECRETS].NewRow();
      row[NAME] = "Second Item";
      row[DATA] = "";
      ds.Tables[SECRETS].Rows.Add(row);

      row = ds.Tables[SECRETS].NewRow();
      row[NAME] = "Third Item";
      row[DATA] = "";
      ds.Tables[SECRETS].Rows.Add(row);
      return true;
    }

    /// <summary>
    /// Adds a row unless the name already exists and returns the row's position in the list; for a
    /// duplicate it warns and returns -1. The index starts at the old row count and is kept if the
    /// list search misses; with sorting on, the search finds where the row actually landed.
    /// Selection events are muted for the whole method.
    /// </summary>
    private int addNewRowToDataSet(string itemName, string itemValue)
    {
      selectedIndexChangedRefuse = true;
      int index = ds.Tables[SECRETS].Rows.Count;

      DataRow newRow = ds.Tables[SECRETS].NewRow();
      newRow[NAME] = itemName;
      if (!ds.Tables[SECRETS].Rows.Contains(newRow[NAME]))
      {
        newRow[DATA] = itemValue;
        ds.Tables[SECRETS].Rows.Add(newRow);
        // Commits the new row so its state matches the loaded rows.
        ds.AcceptChanges();

        foreach (DataRowView row in comboBoxItems.Items)
        {
          // The comparison is exact and case-sensitive.
          if(((String) row.Row[NAME]) == itemName)
          {
              index = comboBoxItems.Items.IndexOf(row);
              break;
          }
        }
      }
      else
      {
        MessageBox.Show(messageExists, titleExists,MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
        index = -1;
      }

      selectedIndexChangedRefuse = false;
      return index;
    }

    /// <summary>
    /// Removes the row named by the combo text and returns false if no row has that name. Example:
    /// with 3 items and index 2 removed, the count drops to 2 and Math.Min moves the selection to
    /// index 1. When the table empties, Math.Min gives -1.
    /// </summary>
    private bool deleteRowFromDataSet(string itemName)
    {
      bool result = false;

      DataRow row = ds.Tables[SECRETS].Rows.Find(itemName);
      if (row != null)
      {
        int index = comboBoxItems.SelectedIndex;
        ds.Tables[SECRETS].Rows.Remove(row);
        // The list drops its selection with the row; the item that took its place is selected.
        comboBoxItems.SelectedIndex = Math.Min(index, comboBoxItems.Items.Count - 1);
        result = true;
      }
      return result;
    }

    /// <summary>
    /// Re-encrypts every row under the passphrase typed in the logon box. Each value is decrypted
    /// under the old passphrase and encrypted under the new one, both times with the row's name as
    /// ItemPassword. Password is set back to the old value at the start of each pass because the
    /// previous pass left the new one set; after the loop the new passphrase stays in effect.
    /// </summary>
    private void handleChangingPassword()
    {
      String oldPassword = enhancedCrypto.Password;
      String newPassword = textBoxPassword.Text;
      foreach(DataRow row in ds.Tables[SECRETS].Rows)
      {
        enhancedCrypto.Password = oldPassword;
        enhancedCrypto.ItemPassword = (String) row[NAME];
        String decryptedData = enhancedCrypto.DecryptBase64Data((String) row[DATA]);
        enhancedCrypto.Password = newPassword;
        enhancedCrypto.ItemPassword = (String) row[NAME];
        row[DATA] = enhancedCrypto.EncryptBase64Data(decryptedData);
      }
    }

    /// <summary>
    /// Puts the edit box in place of the list, fills it, selects all of its text and opens the
    /// input panel. The Alter button becomes Accept until endAlterName restores it.
    /// </summary>
    private void beginAlterItemName(String name)
    {
      inputPanel1.Enabled=true;
      textBoxCombo.Visible = true;
      textBoxCombo.Text = name;
      comboBoxItems.Visible = false;
      buttonAlter.Text = labelAccept;
      textBoxCombo.Focus();
      textBoxCombo.SelectionStart=0;
      textBoxCombo.SelectionLength=textBoxCombo.Text.Length;
    }

    /// <summary>
    /// Ends an edit in one of two ways. After New, it adds a row with empty data and selects it.
    /// Otherwise it renames the selected row, but only if the new name is not taken. A name that
    /// already exists only raises a warning.
    /// </summary>
    private void endAlterName()
    {
      inputPanel1.Enabled=false;
      textBoxCombo.Visible = false;

      if(startAddingNewRecord)
      {
        startAddingNewRecord=false;
        // addNewRowToDataSet returns -1 for a duplicate name, which leaves nothing selected.
        comboBoxItems.SelectedIndex = addNewRowToDataSet(textBoxCombo.Text, "");
      }
      else if (!ds.Tables[SECRETS].Rows.Contains(textBoxCombo.Text))
      {
        selectedIndexChangedRefuse=true;
        DataRowView oldRow = (DataRowView)comboBoxItems.SelectedItem;
        // Writing the name through the DataRowView changes that row's primary key. Selection
        // events stay muted so the list update does not decrypt into the box.
        oldRow[NAME]=textBoxCombo.Text;
        ds.Tables[SECRETS].AcceptChanges();
        // Selects the renamed row again, because a sorted view may have moved it.
        comboBoxItems.SelectedItem=oldRow;
      }
      else
      {
        MessageBox.Show(messageExists, titleExists,MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
      }

      comboBoxItems.Visible = true;
      buttonAlter.Text = labelAlter;
      selectedIndexChangedRefuse=false;
      textBoxSecret.Focus();
    }

    /// <summary>
    /// The visibility of the edit box is the toggle state: the first click starts editing the
    /// current name, and the second click, on the button labelled Accept, ends it.
    /// </summary>
    private void buttonAlter_Click(object sender, System.EventArgs e)
    {
      if(textBoxCombo.Visible==false)
      {
        beginAlterItemName(comboBoxItems.Text);
      }
      else
      {
        endAlterName();
      }
    }

    /// <summary>
    /// Handles three cases: a passphrase change (button labelled Change), opening an existing store
    /// file, and creating a new store. When the confirm box is shown it first checks that both
    /// entries match and are at least 7 characters long; when the name boxes are shown it checks
    /// the names. On success with rows it opens the Store page, selects the first item and starts
    /// the timer. Without a data set it closes the form.
    /// </summary>
    private void buttonLogin_Click(object sender, System.EventArgs e)
    {
      // in new-password mode the input must match
      if (textBoxPasswordConfirm.Visible)
      {
        if (textBoxPassword.Text != textBoxPasswordConfirm.Text)
        {
          MessageBox.Show(messageMismatch, titleMismatch,MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
          return;
        }
        else if (textBoxPassword.Text.Length < 7)
        {
          MessageBox.Show(messageWeakPassword, titleWeakPassword,MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
          return;
        }
      }
      if (textBoxStore.Visible)
      {
        // Only the first three characters are tested: 'My1Store' passes, while '1abc' fails
        // because no three-character run starts with a letter or underscore.
        if (textBoxStore.Text.Length < 3 || ! namePattern.IsMatch(textBoxStore.Text.Substring(0,3)))
        {
          MessageBox.Show(messageWrongStore, titleWeak,MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
          return;
        }
        else if (textBoxItems.Text.Length < 3 || ! namePattern.IsMatch(textBoxItems.Text.Substring(0,3)))
        {
          MessageBox.Show(messageWrongItems, titleWeak,MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
          return;
        }
      }

      // Get Password and feed it to algorithm
      if (buttonLogin.Text == labelChange)
      {
        // The data set is already open here; its rows are re-encrypted, and both passphrase boxes
        // are hidden and cleared.
        handleChangingPassword();
        setVisiblePasswords(false);
        textBoxPassword.Text="";
        textBoxPasswordConfirm.Text="";
      }
      else
      {
        enhancedCrypto.Password = textBoxPassword.Text;

      // Clear input
        textBoxPassword.Text="";
        textBoxPasswordConfirm.Text="";

        // Reads File and draws DataSet
        if (File.Exists(fileStore))
        {
          MemoryStream memStream = enhancedCrypto.ReadEncryptedDataFromFile();

          // Test if file empty. If empty decrease
          // remaining attempts.
          if (memStream.Capacity>0 && memStream.Length>0)
          {
            try
            {
              // The final argument lets the reader detect the encoding from a byte order mark.
              TextReader streamRead = new StreamReader(memStream, System.Text.Encoding.UTF8, true);
              XmlTextReader xmlTLoad = new XmlTextReader(streamRead);
              // A null resolver stops the reader from fetching external resources, here and again
              // for the full read below.
              xmlTLoad.XmlResolver = null;

              /* get the Store - Table - Columns and the 2 Field names from file
              directly. So we can set Names during runtime */
              if (xmlTLoad.Read())
              {
                // Each Read moves one node, so the names depend on node order. For
                // <S><T><N>x</N><D>y</D></T></S>, reads one to three give S, T and N. Reads four
                // to six pass the text x and the end tag </N> and land on D.
                STORE = xmlTLoad.Name;
              }
              if (xmlTLoad.Read())
              {
                SECRETS = xmlTLoad.Name;
              }
              if (xmlTLoad.Read())
              {
                NAME = xmlTLoad.Name;
              }
              if (xmlTLoad.Read() && xmlTLoad.Read() && xmlTLoad.Read())
              {
                DATA = xmlTLoad.Name;
              }

              if (createDataSet())
              {
                setVisiblePasswords(false);

                // Rewind for reading from beginning
                memStream.Position=0;
                // The stream was rewound above, and a fresh reader starts again at the root that
                // the first reader already passed.
                streamRead = new StreamReader(memStream, System.Text.Encoding.UTF8, true);
                xmlTLoad = new XmlTextReader(streamRead);
                xmlTLoad.XmlResolver = null;
                // ReadXml fills the bound table; muting selection changes keeps each added row
                // from triggering a decrypt.
                selectedIndexChangedRefuse=true;
                ds.ReadXml(xmlTLoad);
                selectedIndexChangedRefuse=false;
              }
              else
              {
                return;
              }
            }
            catch (XmlException eXml)
            {
              // Malformed XML leaves the user on the Logon page with the crypto state cleared, and
              // no attempt is counted.
              MessageBox.Show(eXml.Message, "Exception",MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
              enhancedCrypto.CleanUp();
              return;
            }
          }
          else // file is empty.
          {
            // Each empty read uses up one of five attempts. On the last one the file is deleted,
            // and control falls through to the check below with ds still null, so the form closes.
            attemptsRemaining--;
            if (attemptsRemaining==0)
            {
              if (File.Exists(fileStore))
              {
                File.Delete(fileStore);
              }
              MessageBox.Show(messageTerminate, titleTerminate,MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            }
            else
            {
              MessageBox.Show(messageWarning + attemptsRemaining.ToString(), titleWarning,MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
              tabControl1.SelectedIndex=0;
              enhancedCrypto.CleanUp();
              return;
            }
          }
        }
        // initalize new file.
        else
        {
          // New store: the element names come from the typed names. NAME is the store's first
          // letter plus its length, so 'MyStore' (7 characters) gives 'M7'.
          STORE = textBoxStore.Text;
          SECRETS = textBoxItems.Text;
          NAME = STORE.Substring(0,1) + textBoxStore.Text.Length.ToString();

          // Look for equal lengths of SECRETS name and general name. XML V1.0 does not allow
          // same element names in XmlCollection classes on the same level.
          if (textBoxStore.Text.Length == textBoxItems.Text.Length)
          {
            // Example: store 'Abc' and table 'Axy' would both give 'A3', so DATA becomes 'A4'
            // while NAME stays 'A3'.
            DATA = SECRETS.Substring(0,1) + (textBoxItems.Text.Length+1).ToString();
          }
          else
          {
            DATA = SECRETS.Substring(0,1) + (textBoxItems.Text.Length).ToString();
          }
          if (createDataSet())
          {
            setVisiblePasswords(false);
            setVisibleStrongStoreName(false);
          }
          initializeDataSetRows();
        }
      }
      if (ds != null)
      {
        // An opened store with an empty table also gets the placeholders.
        if (ds.Tables[SECRETS].Rows.Count==0)
        {
          initializeDataSetRows();
        }
        if (ds.Tables[SECRETS].Rows.Count>0)
        {
          tabControl1.SelectedIndex=1;
          // Setting -1 first forces a change event for index 0, so the first secret is decrypted
          // even if index 0 was already selected.
          comboBoxItems.SelectedIndex = -1;
          comboBoxItems.SelectedIndex = 0;
          // Starts the countdown: the first tick runs at once, then every 15 seconds.
          threadingTimer.Change(0, timerInterval);
        }
      }
      else
      {
        enhancedCrypto.CleanUp();
        this.Close();
      }
    }

    private void textBoxCombo_LostFocus(object sender, System.EventArgs e)
    {
      // A click on Accept takes the focus before its Click runs; that Click ends the alteration.
      if (ActiveControl != buttonAlter)
      {
        endAlterName();
      }
    }

    private void comboBoxItems_SelectedIndexChanged(object sender, System.EventArgs e)
    {
      // Every selection change resets the inactivity budget, even while the handler is muted.
      autoExit = defaultExpiredValue * timerInterval;
      if (ds.Tables[SECRETS].Rows.Count > 0 && selectedIndexChangedRefuse==false)
      {
        if (comboBoxItems.SelectedIndex < 0) return;
        // SelectedValue is the data column because createDataSet set ValueMember. An empty value
        // shows an empty box without calling the decryptor.
        if (((String) comboBoxItems.SelectedValue).Length > 0)
        {
          // The row's name is the ItemPassword it was encrypted with in saveSecret.
          enhancedCrypto.ItemPassword = (String) ((DataRowView)comboBoxItems.SelectedItem)[NAME];
          textBoxSecret.Text=enhancedCrypto.DecryptBase64Data((String) ((DataRowView)comboBoxItems.SelectedItem)[DATA]);
        }
        else
        {
          textBoxSecret.Text="";
        }
      }
    }

    private void textBoxSecret_LostFocus(object sender, System.EventArgs e)
    {
      // Leaving the secret box stores it into its row, hides the input panel and counts as
      // activity.
      saveSecret();
      inputPanel1.Enabled=false;
      autoExit = defaultExpiredValue * timerInterval;
    }

    private void buttonNew_Click(object sender, System.EventArgs e)
    {
      // Opens the name editor with the default name; because startAddingNewRecord is set,
      // endAlterName adds a row with empty data.
      beginAlterItemName(newItemName);
      textBoxSecret.Text="";
      // The cleared secret belongs to the new item, so the previous item is deselected.
      comboBoxItems.SelectedIndex = -1;
      startAddingNewRecord=true;
    }

    private void buttonDelete_Click(object sender, System.EventArgs e)
    {
      // No is the default button, so a deletion needs an explicit Yes.
      DialogResult choice = MessageBox.Show(messageDelete, titleDelete,MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
      if (choice == DialogResult.Yes)
      {
        // Further steps run only when the deleted row was the last one.
        if (deleteRowFromDataSet(comboBoxItems.Text) && ds.Tables[SECRETS].Rows.Count==0)
        {
          textBoxSecret.Text="";
          choice = MessageBox.Show(messageEmpty, titleEmpty,MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
          if (choice == DialogResult.Yes)
          {
            // This row is the only one, so index 0 selects it. Its editor ends as a rename,
            // because startAddingNewRecord is still false.
            addNewRowToDataSet(newItemName, "");
            comboBoxItems.SelectedIndex=0;
            beginAlterItemName(newItemName);
          }
        }
      }
    }

    private void tabControl1_SelectedIndexChanged(object sender, System.EventArgs e)
    {
      // Switching pages counts as activity.
      autoExit = defaultExpiredValue * timerInterval;
      switch(tabControl1.SelectedIndex)
      {
        case 0:
          textBoxPassword.Focus();
          inputPanel1.Enabled=true;
          break;
        case 1:
          // The Store page is refused until a data set exists and sends the user back to Logon,
          // where the input panel stays open for the passphrase.
          if (ds==null)
          {
            tabControl1.SelectedIndex=0;
            inputPanel1.Enabled=true;
            break;
          }
            inputPanel1.Enabled=false;
            break;
        default:
          // nothing to do
          break;
      }
    }

    private void buttonSave_Click(object sender, System.EventArgs e)
    {
      // Encrypts and writes the whole data set, then wipes memory and exits.
      enhancedCrypto.WriteEncryptedDataToFile(ds);
      freeAndCloseApplication();
    }

    private void buttonClose_Click(object sender, System.EventArgs e)
    {
      freeAndCloseApplication();
    }

    private void buttonPrevious_Click(object sender, System.EventArgs e)
    {
      // The bound checks keep the index within 0 to Count-1; each change fires the selection
      // handler, which decrypts the new item.
      if (comboBoxItems.SelectedIndex > 0)
      {
        comboBoxItems.SelectedIndex-=1;
      }
    }

    private void buttonNext_Click(object sender, System.EventArgs e)
    {
      if (comboBoxItems.SelectedIndex < comboBoxItems.Items.Count - 1)
      {
        comboBoxItems.SelectedIndex+=1;
      }
    }

    private void buttonFirst_Click(object sender, System.EventArgs e)
    {
      comboBoxItems.SelectedIndex=0;
    }

    private void buttonLast_Click(object sender, System.EventArgs e)
    {
      // With no items this sets -1, which the selection handler ignores because the table has no
      // rows.
      comboBoxItems.SelectedIndex = comboBoxItems.Items.Count-1;
    }

    private void buttonChangePassword_Click(object sender, System.EventArgs e)
    {
      // The Login button is relabelled, so its next click takes the re-encryption branch instead
      // of opening the store.
      buttonLogin.Text = labelChange;
      setVisiblePasswords(true);
    }

    private void checkBoxSort_CheckStateChanged(object sender, System.EventArgs e)
    {
      // Sorting reorders the bound list, so the selected row is remembered and selected again
      // afterwards.
      DataRowView oldRow = (DataRowView)comboBoxItems.SelectedItem; // store Selected Item.
      if (checkBoxSort.Checked)
      {
        // Sorts by the name column; an empty string restores table order.
        viewBox.Sort = NAME;
      }
      else
      {
        viewBox.Sort = "";
      }
      comboBoxItems.SelectedItem=oldRow;
    }

    private void PocketInit_Load(object sender, System.EventArgs e)
    {
      // Change Passphrase stays hidden until a logon hides the passphrase group.
      buttonChangePassword.Visible = false;
      checkPrivateFolders();
    }

    private void inputPanel1_EnabledChanged(object sender, System.EventArgs e)
    {
      // In portrait mode the tab control shrinks by the panel's height while the panel is shown.
      // For example, a form height of 268 and a panel height of 80 give 188; closing the panel
      // restores the full height.
      autoExit = defaultExpiredValue * timerInterval;
      if (portraitMode)
      {
        int formHeight = this.Bounds.Height;
        if (inputPanel1.Enabled)
        {
          tabControl1.Height = formHeight - inputPanel1.Bounds.Height;
        }
        else
        {
          tabControl1.Height = formHeight;
        }
      }
    }

    private void textBoxSecret_GotFocus(object sender, System.EventArgs e)
    {
      inputPanel1.Enabled=true;
      autoExit = defaultExpiredValue * timerInterval;
    }

    private void Form_GotFocus(object sender, System.EventArgs e)
    {
      // Adapt Window automatically to its Orientation
      int topPlusBottom = this.Bottom + this.Top;
      int leftPlusRight = this.Left + this.Right;

      // The sums of the form's edges are compared with two fixed pairs. 320 and 240 select the
      // portrait layout, which repeats the designer positions, and 240 and 320 select the
      // landscape layout. Any other bounds leave the layout and portraitMode unchanged.
      if (topPlusBottom == 320 && leftPlusRight == 240)
      {
        //Portrait Mode
        textBoxSecret.Width = 224;
        textBoxSecret.Height = 104;
        buttonDelete.Location = new System.Drawing.Point(112, 168);
        buttonNew.Location  = new System.Drawing.Point(172, 168);
        buttonSave.Location = new System.Drawing.Point(4, 168);
        buttonClose.Location = new System.Drawing.Point(4, 196);
        checkBoxSort.Location = new System.Drawing.Point(112, 192);
        checkBoxWrap.Location = new System.Drawing.Point(112, 208);
        portraitMode = true;
      }
      else if (topPlusBottom == 240 && leftPlusRight == 320)
      {
        //LandscapeMode
        textBoxSecret.Width = 304;
        textBoxSecret.Height = 60;
        buttonNew.Location  = new System.Drawing.Point(240, 4);
        buttonDelete.Location = new System.Drawing.Point(240, 28);
        buttonSave.Location = new System.Drawing.Point(4, 116);
        buttonClose.Location = new System.Drawing.Point(4, 140);
        checkBoxSort.Location = new System.Drawing.Point(120, 116);
        checkBoxWrap.Location = new System.Drawing.Point(120, 140);
        portraitMode = false;
      }
    }

    private void textBoxSecret_TextChanged(object sender, System.EventArgs e)
    {
      // Typing in the secret box counts as activity.
      autoExit = defaultExpiredValue * timerInterval;
    }

    private void checkBoxWrap_CheckStateChanged(object sender, System.EventArgs e)
    {
      // Toggles word wrap in the secret box to match the check box; this also counts as activity.
      textBoxSecret.WordWrap = checkBoxWrap.Checked;
      autoExit = defaultExpiredValue * timerInterval;
    }
  }
}
