using System;
using System.Linq;
using System.Threading;
using Eto.Forms;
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
            Application app = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                app = new RushApplication(Eto.Platforms.WinForms);
                ready.Set();
                app.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return app;
        }

        public static void Run(Action action)
        {
            _app.Invoke(action);
        }

        public static T Run<T>(Func<T> func)
        {
            return _app.Invoke(func);
        }

        public static void After(Action action)
        {
            _app.AsyncInvoke(action);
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
    }
}
