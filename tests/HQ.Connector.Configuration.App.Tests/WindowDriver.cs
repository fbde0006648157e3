using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace HQ.Connector.Configuration.App.Tests
{
    /// <summary>
    /// Drives a settings window on the test's thread: pumps its messages, records and answers each
    /// MessageBox it shows, hands other dialogs to OnDialog, and reaches its private handlers.
    /// </summary>
    internal sealed class WindowDriver : IDisposable
    {
        private static readonly BlockingCollection<Action> UiWork = StartUiThread();

        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 20 };
        private readonly HashSet<Form> _handled = new HashSet<Form>();

        public WindowDriver()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            _timer.Tick += (s, e) => Dismiss();
            _timer.Start();
            Window = new frmConfiguration();
        }

        public frmConfiguration Window { get; }

        /// <summary>
        /// Runs a test's body on the one thread that every window of the tests lives on: Mono's
        /// WindowsFormsSynchronizationContext posts to the thread that first created it.
        /// </summary>
        public static void OnUiThread(Action body)
        {
            ExceptionDispatchInfo failure = null;
            using (var done = new ManualResetEventSlim())
            {
                UiWork.Add(() =>
                {
                    try
                    {
                        body();
                    }
                    catch (Exception ex)
                    {
                        failure = ExceptionDispatchInfo.Capture(ex);
                    }
                    done.Set();
                });
                done.Wait();
            }
            failure?.Throw();
        }

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                foreach (var action in work.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>The text of every MessageBox shown, in order.</summary>
        public List<string> Messages { get; } = new List<string>();

        /// <summary>The answers to the next MessageBoxes; OK when none is queued.</summary>
        public Queue<DialogResult> Answers { get; } = new Queue<DialogResult>();

        /// <summary>Handles any other dialog the window opens.</summary>
        public Action<Form> OnDialog { get; set; }

        /// <summary>Shows the window and lets its Load finish; what Load showed is not kept.</summary>
        public void Show()
        {
            Window.Show();
            Pump(TimeSpan.FromMilliseconds(300));
            Messages.Clear();
        }

        public T Field<T>(string name)
        {
            return (T)typeof(frmConfiguration).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Window);
        }

        public string Text(string control)
        {
            return Field<Control>(control).Text;
        }

        public void Type(string control, string text)
        {
            Field<Control>(control).Text = text;
        }

        public object Call(string method, params object[] args)
        {
            return typeof(frmConfiguration).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Window, args);
        }

        /// <summary>Runs an event handler as a click does, then pumps until done says so.</summary>
        public void Click(string handler, Func<bool> done)
        {
            Call(handler, Window, EventArgs.Empty);
            PumpUntil(done);
        }

        public T Await<T>(string method, params object[] args)
        {
            var task = (Task<T>)Call(method, args);
            PumpUntil(() => task.IsCompleted);
            return task.GetAwaiter().GetResult();
        }

        public void Await(string method, params object[] args)
        {
            var task = (Task)Call(method, args);
            PumpUntil(() => task.IsCompleted);
            task.GetAwaiter().GetResult();
        }

        public void PumpUntil(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(20))
                    throw new TimeoutException("The window did not finish; messages: " + string.Join(" | ", Messages));
                Application.DoEvents();
                Thread.Sleep(5);
            }
            Application.DoEvents();
        }

        public void Pump(TimeSpan time)
        {
            var watch = Stopwatch.StartNew();
            PumpUntil(() => watch.Elapsed > time);
        }

        private void Dismiss()
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f != Window && f.Visible && !_handled.Contains(f)).ToList())
            {
                _handled.Add(form);
                if (form.GetType().Name == "MessageBoxForm")
                {
                    Messages.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                    form.DialogResult = Answers.Count > 0 ? Answers.Dequeue() : DialogResult.OK;
                }
                else if (OnDialog != null)
                {
                    OnDialog(form);
                }
                else
                {
                    form.Close();
                }
            }
        }

        public void Dispose()
        {
            if (!Window.IsDisposed)
                Window.Dispose();
            Pump(TimeSpan.FromMilliseconds(100));
            _timer.Dispose();
        }
    }
}
