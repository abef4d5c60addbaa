/*
 * Test helper that shows MainForm and drives it from a test thread, reading private fields and
 * calling private handlers by reflection. A Windows Forms timer started in the constructor closes
 * any other visible form: it records the form's text, then either answers with Answer or, when
 * FileName is set, fills in a file dialog and accepts it. Click calls a handler, then pumps
 * messages in WaitForWorker until the form's "currentThread" worker ends, so that timer can fire
 * meanwhile. The driver must be built and used inside Run, so the form lives on a single STA
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BelroRo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LogsysSPIFLASHprogrammer.Tests
{
    // Drives MainForm as Program.Main builds it: handlers are called as the controls call them,
    // and messages are pumped until the worker thread ends.
    internal sealed class FormDriver : IDisposable
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Built with the driver, so the form belongs to the thread that constructs the driver,
        /// which must also pump its messages.
        /// </summary>
        public readonly MainForm Form = new MainForm();

        // Answer given to the message boxes, whose texts are kept.
        public DialogResult Answer = DialogResult.OK;
        /// <summary>
        /// When non-null, every dialog is handled as a file dialog and Answer is ignored.
        /// </summary>
        public string FileName;
        public readonly List<string> Messages = new List<string>();

        /// <summary>
        /// This timer ticks on the form's thread only while messages are pumped, by DoEvents or by
        /// a modal dialog's own loop.
        /// </summary>
        private readonly System.Windows.Forms.Timer dialogTimer = new System.Windows.Forms.Timer();

        public FormDriver()
        {
            Form.Show();
            Application.DoEvents();
            dialogTimer.Interval = 20;
            dialogTimer.Tick += CloseDialogs;
            dialogTimer.Start();
        }

        private void CloseDialogs(object sender, EventArgs e)
        {
            // Iterates over a copy, so forms closing during the loop cannot change the collection
            // being enumerated.
            foreach (Form dialog in new List<Form>(Application.OpenForms.Cast<Form>()))
            {
                if (dialog != Form && dialog.Visible)
                {
                    // Takes the form's private "msgbox_text" if it has one, else the window title.
                    FieldInfo text = dialog.GetType().GetField("msgbox_text", Private);
                    Messages.Add(text != null ? (string)text.GetValue(dialog) : dialog.Text);
                    if (FileName != null)
                    {
                        // Types the name into the file dialog's name box and presses its accept button.
                        Descendants(dialog).OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = FileName;
                        dialog.AcceptButton.PerformClick();
                        // Skips the Answer below, because the accept button has already closed the
                        // dialog.
                        continue;
                    }
                    // Setting DialogResult closes a modal form and returns this value from its
                    // ShowDialog call.
                    dialog.DialogResult = Answer;
                }
            }
        }

        private static IEnumerable<Control> Descendants(Control control)
        {
            // Depth-first: each child comes before its own descendants.
            return control.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
        }

        // Runs a test body on a thread of its own, as the program runs its window.
        public static void Run(Action body)
        {
            Exception failure = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    body();
                }
                catch (Exception e)
                {
                    // Kept so it can be rethrown on the test's thread, which would otherwise never
                    // see it.
                    failure = e;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null)
            {
                // Wraps the failure and keeps it as InnerException, so its stack trace survives.
                throw new Exception(failure.Message, failure);
            }
        }

        public T Get<T>(string field)
        {
            return (T)typeof(MainForm).GetField(field, Private).GetValue(Form);
        }

        public void Click(string handler)
        {
            // Handlers get a null sender, so a handler that reads its sender will fail.
            typeof(MainForm).GetMethod(handler, Private).Invoke(Form, new object[] { null, EventArgs.Empty });
            WaitForWorker();
        }

        public void WaitForWorker()
        {
            Thread worker;
            DateTime limit = DateTime.Now.AddSeconds(60);
            // Loops until the field is null or its thread has ended, failing the test after 60
            // seconds.
            while ((worker = Get<Thread>("currentThread")) != null && worker.IsAlive)
            {
                Assert.True(DateTime.Now < limit, "The worker thread did not end.");
                Application.DoEvents();
                Thread.Sleep(5);
            }
            // Handles whatever the worker posted just before it ended.
            Application.DoEvents();
        }

        public string Info(int index)
        {
            // Reads the second column of the given row.
            return Get<ListView>("informationView").Items[index].SubItems[1].Text;
        }

        public string Status
        {
            get { return Get<ToolStripStatusLabel>("msgLabel").Text; }
        }

        public void Dispose()
        {
            // Stopped first, so no tick runs while the form closes.
            dialogTimer.Dispose();
            Form.Close();
            Form.Dispose();
            Application.DoEvents();
        }
    }
}
