/*
 * Hosts the Eto application and, while it terminates, runs the base handling first and then
 * uninitializes the core Rush library.
 */
using Eto.Forms;

namespace FTPRushDesktop
{
    public class RushApplication : Application
    {
        public RushApplication(string platform) : base(platform)
        {
        }

        protected override void OnTerminating(System.ComponentModel.CancelEventArgs e)
        {
            base.OnTerminating(e);
            FTPRushCore.Rush.Uninitialize();
        }
    }
}
