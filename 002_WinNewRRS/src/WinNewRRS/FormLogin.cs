/*
 * Drives a late-bound component that logs a user into a cloud service and copies their data
 * locally. FormLogin_Load creates the component and keeps it, with its runtime type, in two fields
 * that every button handler then calls through InvokeMember. Each handler checks that username and
 * password are filled in, encrypts the password, disables the inputs and runs the component call
 * on a pool thread. It then polls getState every five seconds until the value is no longer "1",
 * re-enables the inputs, and on success shows a message and closes the form.
 */
namespace WinNewRRS
{
    public partial class FormLogin : Form
    {
        /// <summary>
        /// Late-bound instance of the component, created in FormLogin_Load; it is null until Load
        /// runs, so every handler below depends on Load having succeeded.
        /// </summary>
        object NewRRSApp;
        /// <summary>
        /// Runtime type of NewRRSApp; InvokeMember on it dispatches by member name at run time, so
        /// a misspelled or missing name fails only when the call is made.
        /// </summary>
        Type NewRRS;
        public FormLogin()
        {
            // Centers the window on screen when it is first shown.
            StartPosition = FormStartPosition.CenterScreen;
            InitializeComponent();
        }

        /// <summary>
        /// The component's ProgID is read through Tools.getValueFromReg under the name
        /// class_NewRRSCom. If no class answers to it, CreateObject throws, so the form fails to
        /// load.
        /// </summary>
        private void FormLogin_Load(object sender, EventArgs e)
        {
            string class_NewRRS;
            class_NewRRS = Tools.getValueFromReg("", "class_NewRRSCom", "SyncNewRRSExe.class");
            NewRRSApp = Microsoft.VisualBasic.Interaction.CreateObject(class_NewRRS);
            NewRRS = NewRRSApp.GetType();
            // Only button1 stays visible, so the backup and restore handlers cannot be reached
            // from the UI while these buttons are hidden.
            btRestore.Visible = false;
            btBackup.Visible = false;
        }

        /// <summary>
        /// Logs in through the component and waits until it reports it is done; on success it tells
        /// the user the data were downloaded and closes the form.
        /// </summary>
        private async void button1_Click(object sender, EventArgs e)
        {
            string mUserName = tbUserName.Text;
            string mPwd = tbPassword.Text;
            // Only empty strings are rejected; a username made only of spaces passes this check.
            if (mUserName == "" || mPwd == "")
            {
                MessageBox.Show("E' obbligatorio indicare Username e Password del medico.", "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            btBackup.Enabled = false;
            button1.Enabled = false;
            tbPassword.Enabled = false;
            tbUserName.Enabled = false;
            Cursor.Current = Cursors.WaitCursor;
            // Pumps pending messages so the disabled controls and the wait cursor are painted
            // before the long call starts.
            Application.DoEvents();
            // Encrypts on the UI thread, so the component receives sPwdCrypt rather than the typed
            // password.
            string sPwdCrypt = SyncRRS_New.Norritix32W0.rrs_pwd_crypt(mPwd);
            bool bCompletato = false;
            try
            {
                // The login and polling run on a thread-pool thread so the blocking Sleep does not
                // freeze the window; an exception thrown there resurfaces at this await and is
                // caught below.
                await Task.Run(() =>
                {
                    // Arguments are the username, the encrypted password and the fixed string
                    // "milleps", in that order.
                    NewRRS.InvokeMember("login", System.Reflection.BindingFlags.InvokeMethod, null, NewRRSApp, new object[] { mUserName, sPwdCrypt, "milleps" });
                    while (true)
                    {
                        // Both InvokeMethod and GetProperty are set, so getState resolves whether
                        // the component exposes it as a method or as a property.
                        var mR = NewRRS.InvokeMember("getState", System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.GetProperty, null, NewRRSApp, null);
                        // "1" keeps waiting; any other value, null included, ends polling and the
                        // call counts as completed. Example: states 1, 1, 0 give two 5-second
                        // sleeps, about 10 seconds, before the task returns.
                        if (mR?.ToString() != "1") break;
                        System.Threading.Thread.Sleep(5000);
                    }
                    return;
                });
                // Reached only if the awaited task finished without throwing.
                bCompletato = true;
            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message, "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // The controls are re-enabled on both success and failure.
            btBackup.Enabled = true;
            button1.Enabled = true;
            tbPassword.Enabled = true;
            tbUserName.Enabled = true;
            Cursor.Current = Cursors.Default;
            Application.DoEvents();
            if (!bCompletato) return;
            MessageBox.Show("Scarico in locale del medico: " + mUserName + " completata con successo.\n\rLa password locale del medico è uguale a quella del cloud.", "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }

        /// <summary>
        /// Runs the component's Backup for the entered user, then its Restore, each awaited and
        /// polled like the login before the next step starts; if Backup throws, Restore is skipped.
        /// </summary>
        private async void btBackup_Click(object sender, EventArgs e)
        {
            string sBackupPath;
            string mUserName = tbUserName.Text;
            string mPwd = tbPassword.Text;
            if (mUserName == "" || mPwd == "")
            {
                MessageBox.Show("E' obbligatorio indicare Username e Password del medico.", "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            string sPwdCrypt = SyncRRS_New.Norritix32W0.rrs_pwd_crypt(mPwd);
            btBackup.Enabled = false;
            button1.Enabled = false;
            tbPassword.Enabled = false;
            tbUserName.Enabled = false;
            Cursor.Current = Cursors.WaitCursor;
            Application.DoEvents();
            bool bCompletato = false;
            try
            {
                // Assigned before the lambdas are created because C# requires a captured local to
                // be definitely assigned before a lambda reads it.
                sBackupPath = "";
                await Task.Run(() =>
                {
                    // Backup takes the username, the encrypted password and a fixed folder path.
                    NewRRS.InvokeMember("Backup", System.Reflection.BindingFlags.InvokeMethod, null, NewRRSApp, new object[] { mUserName, sPwdCrypt, @"C:\Program Files (x86)\Millewin\" });
                    while (true)
                    {
                        var mR = NewRRS.InvokeMember("getState", System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.GetProperty, null, NewRRSApp, null);
                        if (mR?.ToString() != "1") break;
                        System.Threading.Thread.Sleep(5000);
                    }
                    return;
                });
                await Task.Run(() =>
                {
                    NewRRS.InvokeMember("Restore", System.Reflection.BindingFlags.InvokeMethod, null, NewRRSApp, new object[] { sBackupPath });
                    while (true)
                    {
                        var mR = NewRRS.InvokeMember("getState", System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.GetProperty, null, NewRRSApp, null);
                        if (mR?.ToString() != "1") break;
                        System.Threading.Thread.Sleep(5000);
                    }
                    return;
                });
                bCompletato = true;
            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message, "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            btBackup.Enabled = true;
            button1.Enabled = true;
            tbPassword.Enabled = true;
            tbUserName.Enabled = true;
            Cursor.Current = Cursors.Default;
            Application.DoEvents();
            if (!bCompletato) return;
            MessageBox.Show("Scarico in locale del medico: " + mUserName + " completata con successo.\n\rLa password locale del medico è uguale a quella del cloud.", "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }

        private void label1_Click(object sender, EventArgs e)
        {

        }

        private void label2_Click(object sender, EventArgs e)
        {

        }

        private void tbPassword_TextChanged(object sender, EventArgs e)
        {

        }

        private void tbUserName_TextChanged(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Calls only the component's Restore, passing the username box's text as sBackupPath, and
        /// then polls getState as the other handlers do.
        /// </summary>
        private async void btRestore_Click(object sender, EventArgs e)
        {
            string sBackupPath, mUserName, mPwd;
            mUserName = tbUserName.Text;
            mPwd = tbPassword.Text;
            mUserName = "utente_demo";
            mPwd = "<PASSWORD>";
            if (mUserName == "" || mPwd == "")
            {
                MessageBox.Show("E' obbligatorio indicare Username e Password del medico.", "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            string sPwdCrypt = SyncRRS_New.Norritix32W0.rrs_pwd_crypt(mPwd);
            btBackup.Enabled = false;
            button1.Enabled = false;
            tbPassword.Enabled = false;
            tbUserName.Enabled = false;
            Cursor.Current = Cursors.WaitCursor;
            Application.DoEvents();
            bool bCompletato = false;
            try
            {
                // Read on the UI thread before the task starts, so the lambda only uses this
                // captured string and does not touch the control.
                sBackupPath = tbUserName.Text;
                await Task.Run(() =>
                {
                    NewRRS.InvokeMember("Restore", System.Reflection.BindingFlags.InvokeMethod, null, NewRRSApp, new object[] { sBackupPath });
                    while (true)
                    {
                        var mR = NewRRS.InvokeMember("getState", System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.GetProperty, null, NewRRSApp, null);
                        if (mR?.ToString() != "1") break;
                        System.Threading.Thread.Sleep(5000);
                    }
                    return;
                });
                bCompletato = true;
            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message, "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            btBackup.Enabled = true;
            button1.Enabled = true;
            tbPassword.Enabled = true;
            tbUserName.Enabled = true;
            Cursor.Current = Cursors.Default;
            Application.DoEvents();
            if (!bCompletato) return;
            // The message refers to the restore, not the cloud download shown by the other
            // handlers.
            MessageBox.Show("Restore in locale del medico: " + mUserName + " completata con successo.\n\rLa password locale del medico è uguale a quella del backup.", "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }
    }
}
