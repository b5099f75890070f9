/*
 * Drives the configurator's forms from tests on a single background STA thread that runs queued
 * actions one after another. Run queues an action, waits up to 60 seconds for it, and rethrows any
 * exception on the caller with its original stack trace; the other helpers are meant to be called
 * inside such an action. Private fields and methods are reached by name through reflection. A
 * dialog is handled by WhenShown, which must be armed before the click that opens it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using CMLWindowsServiceConfig;

namespace Tests.Configurator
{
    /// <summary>
    /// Runs the configurator's windows on one thread of their own and plays the user on them.
    /// </summary>
    public static class Ui
    {
        static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        static Ui()
        {
            // A single consumer means actions never overlap and every window stays on the thread
            // that created it. The apartment must be set before Start, because SetApartmentState
            // throws once the thread is running.
            var thread = new Thread(() => { foreach (Action action in Work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action action)
        {
            Exception error = null;
            var done = new ManualResetEventSlim();
            Work.Add(() =>
            {
                try { action(); }
                catch (Exception ex) { error = ex; }
                finally { done.Set(); }
            });
            // After a timeout the action keeps running on the UI thread, so later Run calls queue
            // up behind it.
            if (!done.Wait(60000))
                throw new TimeoutException("the window did not finish");
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static T Field<T>(object owner, string name)
        {
            // Finds only non-public instance fields declared on the runtime type itself, not on
            // base classes. A name that is not found makes GetField return null, and the GetValue
            // call then throws NullReferenceException.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        public static object Call(object owner, string method, params object[] args)
        {
            // Exceptions thrown by the invoked method arrive wrapped in TargetInvocationException.
            return owner.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, args);
        }

        /// <summary>Once a visible open form matches, runs act on it, from the message loop.</summary>
        public static void WhenShown(Func<Form, bool> match, Action<Form> act)
        {
            // A Windows Forms timer ticks on the message loop of the thread that creates it, so
            // WhenShown must run on the UI thread; a modal dialog's own loop keeps it ticking.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f));
                if (form == null)
                    return;
                // The timer is stopped before act runs, so act runs only once even if it opens
                // another form or a modal loop.
                timer.Stop();
                timer.Dispose();
                act(form);
            };
            timer.Start();
        }

        public static bool IsMessageBox(Form form)
        {
            return form.GetType().Name.Contains("MessageBox");
        }

        public static frmMain OpenMain()
        {
            var main = new frmMain();
            main.Show();
            // Lets the new form handle its pending load and paint messages before the test reads
            // its state.
            Application.DoEvents();
            return main;
        }

        public static string[] Titles(frmMain main)
        {
            return Field<DSEventSource>(main, "_dsEventSource").EventSource.Rows.Cast<DSEventSource.EventSourceRow>().Select(r => r.Title).ToArray();
        }

        public static void Select(frmMain main, string title)
        {
            BindingSource source = Field<BindingSource>(main, "eventSourceTableBindingSource");
            source.Position = source.Find("Title", title);
            Application.DoEvents();
        }

        /// <summary>Opens the edit dialog by a toolbar item and fills it; its OK or Cancel closes it.</summary>
        public static void Edit(frmMain main, string toolbarItem, Action<frmEditConfig> fill)
        {
            // The watcher is armed before the click, because if the toolbar item opens the dialog
            // modally, PerformClick returns only after fill has closed it.
            WhenShown(f => f is frmEditConfig, f => fill((frmEditConfig)f));
            Field<ToolStripItem>(main, toolbarItem).PerformClick();
        }

        public static void Set(frmEditConfig dialog, string control, string text)
        {
            Field<Control>(dialog, control).Text = text;
        }

        public static void Click(Form form, string button)
        {
            Field<Button>(form, button).PerformClick();
        }
    }
}
