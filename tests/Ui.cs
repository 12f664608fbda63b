using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs every test on one UI thread, in a folder of its own (the viewer's temp files land in the
    /// current folder), and answers the modal dialogs that the code under test opens: each new one
    /// goes to the next step a test queued (a step that fails
    /// fails the test and cancels its dialog), or else a message box is closed with OK and any other
    /// dialog cancelled. Every message box's text is kept in Messages.
    /// </summary>
    internal static class Ui
    {
        public static readonly List<string> Messages = new List<string>();
        private static readonly Queue<Action<Form>> steps = new Queue<Action<Form>>();
        private static readonly HashSet<Form> seen = new HashSet<Form>();
        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        private static Exception stepError;

        static Ui()
        {
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "viewer-tests-" + Process.GetCurrentProcess().Id)).FullName;
            Thread thread = new Thread(() => {
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += Answer;
                timer.Start();
                foreach (Action action in work.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action test)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim()) {
                work.Add(() => {
                    Messages.Clear();
                    steps.Clear();
                    stepError = null;
                    try {
                        test();
                        error = stepError;
                    } catch (Exception e) {
                        error = stepError ?? e;
                    } finally {
                        done.Set();
                    }
                });
                done.Wait();
            }
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Queues the answer to the next modal dialog.</summary>
        public static void Next(Action<Form> step)
        {
            steps.Enqueue(step);
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition()) {
                if (clock.Elapsed.TotalSeconds > 20)
                    throw new TimeoutException("Waited in vain for " + what);
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static T Field<T>(object owner, string name)
        {
            Type type = owner.GetType();
            while (type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) == null)
                type = type.BaseType;
            return (T)type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }

        public static void Call(object owner, string method, params object[] args)
        {
            owner.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, args);
        }

        /// <summary>Types a file name into Mono's file dialog, picks a filter and presses its Open/Save button.</summary>
        public static void ChooseFile(FileDialog dialog, string fileName, int filterIndex)
        {
            Field<ComboBox>(dialog, "fileTypeComboBox").SelectedIndex = filterIndex - 1;
            Field<ComboBox>(dialog, "fileNameComboBox").Text = fileName;
            // Mono lists the folder on a thread that fails the process if the dialog closes first.
            Thread lister = Field<Thread>(Field<object>(Field<object>(dialog, "mwfFileView"), "vfs"), "worker");
            WaitFor(() => lister == null || !lister.IsAlive, "the file dialog's folder listing");
            Application.DoEvents();
            Field<Button>(dialog, "openSaveButton").PerformClick();
        }

        private static void Answer(object sender, EventArgs e)
        {
            seen.RemoveWhere(f => !f.Visible);   // a dialog shown again (Mono keeps a file dialog's form) is new again
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) {
                if (!form.Visible || !form.Modal || !seen.Add(form))
                    continue;
                PropertyInfo message = form.GetType().GetProperty("UIAMessage", BindingFlags.Instance | BindingFlags.NonPublic);
                if (message != null)
                    Messages.Add((string)message.GetValue(form));
                Action<Form> step = steps.Count > 0 ? steps.Dequeue() : (f => f.DialogResult = message != null ? DialogResult.OK : DialogResult.Cancel);
                // Posted, not run in the tick, so that the timer answers the dialogs the step opens.
                form.BeginInvoke((Action)(() => {
                    try {
                        step(form);
                    } catch (Exception error) {
                        // A failed step fails the test; its dialog is cancelled so that the test ends.
                        stepError = stepError ?? error;
                        form.DialogResult = DialogResult.Cancel;
                    }
                }));
            }
        }
    }
}
