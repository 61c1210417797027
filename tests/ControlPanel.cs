using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using RenmeLix.LicenseServerController;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the control panel as its Main does, on a UI thread of its own, and lets a test find its
    /// windows, act on them on that thread, and answer its message boxes.
    /// </summary>
    internal sealed class ControlPanel : IDisposable
    {
        private static readonly FieldInfo _shown = typeof(Form).GetField("shown_raised", BindingFlags.NonPublic | BindingFlags.Instance);
        private readonly Thread _thread;

        public ControlPanel()
        {
            MethodInfo main = typeof(CVLicenseServerController).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            _thread = new Thread(() => main.Invoke(null, null)) { IsBackground = true };
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }

        /// <summary>The shown window of type T that fits, waiting up to 10 s for it.</summary>
        public T Window<T>(Func<T, bool> fits = null) where T : Form
        {
            for (int i = 0; i < 200; i++)
            {
                try
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        T window = form as T;
                        if (window != null && (bool)_shown.GetValue(window) && !window.IsDisposed && (fits == null || fits(window)))
                            return window;
                    }
                }
                catch (InvalidOperationException)
                {
                    // The UI thread changed the open windows meanwhile.
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("No " + typeof(T).Name + " window opened.");
        }

        public CVLicenseServerController Main
        {
            get { return Window<CVLicenseServerController>(); }
        }

        /// <summary>Runs a function on the UI thread and returns its result.</summary>
        public R Do<R>(Form window, Func<R> function)
        {
            return (R)window.Invoke(function);
        }

        /// <summary>Waits up to 10 s for a condition read on the UI thread, failing the test without it.</summary>
        public void Until(Form window, Func<bool> condition)
        {
            for (int i = 0; i < 200 && !Do(window, condition); i++)
                Thread.Sleep(50);
            Assert.True(Do(window, condition));
        }

        /// <summary>Clicks on the UI thread without waiting, as a click may open a modal window.</summary>
        public void Click(Form window, Action click)
        {
            window.BeginInvoke(click);
        }

        /// <summary>Waits for a message box, answers it and returns its text.</summary>
        public string Answer(DialogResult answer)
        {
            Form box = Window<Form>(f => f.GetType().Name == "MessageBoxForm");
            string text = Do(box, () => (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
            Do(box, () => box.DialogResult = answer);
            return text;
        }

        /// <summary>True once the program's Main has returned, within 10 s.</summary>
        public bool Exited()
        {
            return _thread.Join(10000);
        }

        public void Dispose()
        {
            if (!_thread.Join(0))
            {
                try
                {
                    Form any = Window<Form>();
                    any.BeginInvoke(new Action(Application.ExitThread));
                }
                catch (TimeoutException)
                {
                }
                _thread.Join(5000);
            }
        }
    }
}
