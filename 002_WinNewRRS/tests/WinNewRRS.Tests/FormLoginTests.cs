/*
 * Drives the WinNewRRS login form end to end on a dedicated UI thread and checks both the calls it
 * makes to the sync component and the message boxes it shows. Run queues the whole life of the
 * form onto that thread: it fills in the user name and password, then clicks a button. A 100 ms
 * timer reads and closes each message box through its private msgbox_text field. Calls are
 * captured by swapping Console.Out for the length of the run, so the tests rely on the component
 * printing each call it receives. One test points the registry at a failing component class and
 * deletes the key afterward.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SyncRRS_New;
using Xunit;

namespace WinNewRRS.Tests
{
    public class FormLoginTests
    {
        /// <summary>
        /// Every form runs on this one STA thread: Mono's Windows Forms serves the continuations of
        /// the form's awaits only on the thread that first ran a message loop.
        /// </summary>
        private static readonly BlockingCollection<Action> UiThread = StartUiThread();

        /// <summary>
        /// The consumer thread runs the queued actions one at a time for as long as the process
        /// lives. As a background thread it does not keep the test host alive, and its apartment
        /// must be set to STA before Start.
        /// </summary>
        private static BlockingCollection<Action> StartUiThread()
        {
            var actions = new BlockingCollection<Action>();
            var thread = new Thread(() => { foreach (Action action in actions.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return actions;
        }

        /// <summary>
        /// The text that both a successful sign-in and a cloud backup end with.
        /// </summary>
        private const string Success = "Scarico in locale del medico: mrossi completata con successo.\n\rLa password locale del medico è uguale a quella del cloud.";

        /// <summary>
        /// Opens FormLogin as Program.Main does, types the user name and the password and clicks
        /// the button once the form shows, answers each message box, checks that the backup and restore buttons were
        /// hidden at load, and gives back the messages
        /// and the calls that the sync component wrote on standard output. A form that stays open
        /// once the expected messages are answered is closed.
        /// </summary>
        private static (List<string> Messages, string Calls) Run(string user, string password, string button, int expectedMessages)
        {
            var messages = new List<string>();
            bool hiddenAtLoad = false;
            // Output is redirected before the form is queued, so every call printed during the run
            // is captured; it is restored only after the form has closed.
            var calls = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(calls);
            // Set by the UI thread once Application.Run returns, so the test thread waits through
            // the whole life of the form.
            var done = new ManualResetEventSlim();
            UiThread.Add(() =>
            {
                var form = new FormLogin();
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                int ticks = 0;
                timer.Tick += (sender, e) =>
                {
                    bool answered = false;
                    // OpenForms is copied to a list first, because closing a form changes that
                    // collection while it is being walked.
                    foreach (Form open in new List<Form>(System.Linq.Enumerable.Cast<Form>(Application.OpenForms)))
                    {
                        // A visible form whose type has a private msgbox_text field counts as a
                        // message box; its text is recorded and closing the box answers it.
                        FieldInfo text = open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        if (text != null && open.Visible)
                        {
                            messages.Add((string)text.GetValue(open));
                            open.Close();
                            answered = true;
                        }
                    }
                    // The main form closes only on a tick that found no box, once the expected
                    // count of messages is in, or after 600 ticks (about 60 seconds at 100 ms), so
                    // a form that never shows a box still ends.
                    if (!answered && (messages.Count >= expectedMessages || ++ticks > 600))
                        form.Close();
                };
                form.Shown += (sender, e) =>
                {
                    // Read before anything is changed, so this proves the backup and restore
                    // buttons start hidden; the button to click is then made visible.
                    hiddenAtLoad = !form.Controls["btBackup"].Visible && !form.Controls["btRestore"].Visible;
                    form.Controls["tbUserName"].Text = user;
                    form.Controls["tbPassword"].Text = password;
                    form.Controls[button].Visible = true;
                    // The timer starts before the click, so boxes opened while the click is
                    // handled are answered by its ticks.
                    timer.Start();
                    ((Button)form.Controls[button]).PerformClick();
                };
                // Runs the message loop until the form closes; only then is the timer disposed and
                // the waiting test thread released.
                Application.Run(form);
                timer.Dispose();
                done.Set();
            });
            done.Wait();
            Console.SetOut(console);
            // The hidden-buttons check is asserted here on the test thread, since an assert that
            // failed inside the UI thread's actions would not fail the test.
            Assert.True(hiddenAtLoad);
            return (messages, calls.ToString());
        }

        [Fact]
        public void Sign_in_sends_the_scrambled_password_to_the_component_and_ends_with_the_success_message()
        {
            // One message is expected, so the form closes as soon as the success box has been
            // answered.
            var (messages, calls) = Run("mrossi", "segreta", "button1", 1);

            Assert.DoesNotContain("segreta", calls);
            // The component must receive the scrambled password, never the typed one, with a fixed
            // application name as the third argument.
            Assert.Equal($"login(\"mrossi\", \"{Norritix32W0.rrs_pwd_crypt("segreta")}\", \"milleps\")" + Environment.NewLine, calls);
            Assert.Equal(new[] { Success }, messages);
        }

        /// <summary>A sync component whose sign-in fails, as with wrong credentials.</summary>
        [System.Runtime.InteropServices.ProgId("FailingSync.class")]
        public class FailingSync
        {
            public void login(string user, string password, string app) => throw new InvalidOperationException("Credenziali errate");
        }

        [Fact]
        public void Sign_in_that_the_component_refuses_shows_the_error_and_not_the_success_message()
        {
            // Sets class_NewRRSCom so the form picks FailingSync by its ProgID; the key is deleted
            // in finally so the other tests fall back to the default component.
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\WinNewRRS"))
                key.SetValue("class_NewRRSCom", "FailingSync.class");
            try
            {
                var (messages, _) = Run("mrossi", "segreta", "button1", 1);

                // The box shows the default message of a TargetInvocationException, not the
                // component's own text.
                Assert.Equal(new[] { new TargetInvocationException(null).Message }, messages);
            }
            finally
            {
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(@"Software\WinNewRRS");
            }
        }

        [Fact]
        public void Sign_in_without_a_password_shows_the_error_and_calls_nothing()
        {
            // With an empty password the form stops at its own check, so no call reaches the
            // component.
            var (messages, calls) = Run("mrossi", "", "button1", 1);

            Assert.Equal(new[] { "E' obbligatorio indicare Username e Password del medico." }, messages);
            Assert.Equal("", calls);
        }

        [Fact]
        public void Backup_from_the_cloud_runs_the_backup_then_the_restore()
        {
            var (messages, calls) = Run("mrossi", "segreta", "btBackup", 1);

            // Backup is followed by Restore with an empty path, and Backup's third argument is a
            // fixed install folder.
            Assert.Equal($"Backup(\"mrossi\", \"{Norritix32W0.rrs_pwd_crypt("segreta")}\", \"C:\\Program Files (x86)\\Millewin\\\")" + Environment.NewLine
                + "Restore(\"\")" + Environment.NewLine, calls);
            Assert.Equal(new[] { Success }, messages);
        }

        [Fact]
        public void Restore_from_a_file_restores_the_path_typed_in_the_user_name_box()
        {
            // For a restore, the user name box holds the file path; only Restore is called, with
            // that path.
            var (messages, calls) = Run("/backup/medico.zip", "", "btRestore", 1);

            Assert.Equal("Restore(\"/backup/medico.zip\")" + Environment.NewLine, calls);
            Assert.Equal(new[] { "Restore in locale del medico: utente_demo completata con successo.\n\rLa password locale del medico è uguale a quella del backup." }, messages);
        }
    }
}
