using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Eto.Forms;
using FTPRushCore;
using FTPRushCore.Transfer;
using FTPRushDesktop;

namespace FTPRush.Tests
{
    /// <summary>
    /// The program's Eto application, running on its own UI thread for all the screen tests (they
    /// need a display: xvfb-run). Run executes code on that thread; After queues an action that
    /// runs once a modal dialog shown meanwhile has started its loop.
    /// </summary>
    public static class UI
    {
        private static readonly Application _app = Start();

        private static Application Start()
        {
            // The transfer tests drive the transfer manager from their own thread, so it is made
            // here, off the UI thread, before a main window asks for it there.
            SynchronizationContext.SetSynchronizationContext(null);
            TransferManager.Instance();
            Application app = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                app = new RushApplication(Eto.Platforms.WinForms);
                app.Platform.Add<MessageBox.IHandler>(() => new MessageRecorder());
                ready.Set();
                app.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return app;
        }

        private static Exception _afterError;

        public static void Run(Action action)
        {
            Run(() => { action(); return 0; });
        }

        public static T Run<T>(Func<T> func)
        {
            _afterError = null;
            var result = _app.Invoke(func);
            if (_afterError != null)
            {
                throw new Exception("in a queued action", _afterError);
            }
            return result;
        }

        /// <summary>
        /// A queued action that fails closes the open dialogs, and Run rethrows its error.
        /// </summary>
        public static void After(Action action)
        {
            _app.AsyncInvoke(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    _afterError = e;
                    foreach (var dialog in _app.Windows.OfType<Dialog>().ToList())
                    {
                        dialog.Close();
                    }
                }
            });
        }

        /// <summary>
        /// The first control of that type below the container for which match holds.
        /// </summary>
        public static T Find<T>(Container container, Func<T, bool> match = null) where T : Control
        {
            return container.Children.OfType<T>().First(c => match == null || match(c));
        }

        public static void Click(Container container, string text)
        {
            Find<Button>(container, b => b.Text == text).PerformClick();
        }

        /// <summary>
        /// The open dialog with that title.
        /// </summary>
        public static Dialog Dialog(string title)
        {
            return _app.Windows.OfType<Dialog>().Last(d => d.Title == title);
        }

        /// <summary>
        /// Clicks the menu item at that path of texts, for example File, Import sites.
        /// </summary>
        public static void Menu(Window window, params string[] path)
        {
            MenuItem item = null;
            foreach (var text in path)
            {
                var items = item == null ? window.Menu.Items : ((ButtonMenuItem)item).Items;
                item = items.First(i => i.Text == text);
            }
            item.PerformClick();
        }

        /// <summary>
        /// The text of the last message box, which the tests answer with OK instead of showing it.
        /// </summary>
        public static string LastMessage { get; set; }

        private class MessageRecorder : MessageBox.IHandler
        {
            public string Text { get; set; }
            public string Caption { get; set; }
            public MessageBoxType Type { get; set; }
            public MessageBoxButtons Buttons { get; set; }
            public MessageBoxDefaultButton DefaultButton { get; set; }

            public DialogResult ShowDialog(Control parent)
            {
                LastMessage = Text;
                return DialogResult.Ok;
            }
        }

        private static MainForm _mainForm;

        /// <summary>
        /// Closes the main window of a test. A closed main window would end the program; here
        /// its status timer, its log handler and its grids are stopped instead, so they leave
        /// later tests alone.
        /// </summary>
        public static void Close(MainForm form)
        {
            Run(() =>
            {
                form.Close();
                var flags = BindingFlags.NonPublic | BindingFlags.Instance;
                ((System.Timers.Timer)typeof(MainForm).GetField("_updateTimer", flags).GetValue(form)).Stop();
                Rush.logevent -= (EventHandler<LogEventArgs>)Delegate.CreateDelegate(typeof(EventHandler<LogEventArgs>), form, "OnLog");
                // Its transfer lists let go of the transfer manager's lists, which outlive it.
                foreach (var grid in form.Children.OfType<GridView>())
                {
                    grid.DataStore = null;
                }
            });
        }

        public static void CloseMainForm()
        {
            if (_mainForm != null)
            {
                Close(_mainForm);
                Run(() => _app.MainForm = null);
                _mainForm = null;
            }
        }

        /// <summary>
        /// The program's main window, made and shown once as the start does; call it on the UI
        /// thread.
        /// </summary>
        public static MainForm MainForm()
        {
            if (_mainForm == null)
            {
                Rush.GuiHelperImplementation = new GUIHelper();
                Rush.MainWindowHelperImplementation = new MainWindowHelper();
                _mainForm = new MainForm(null);
                _app.MainForm = _mainForm;
                _mainForm.Show();
            }
            return _mainForm;
        }
    }
}
