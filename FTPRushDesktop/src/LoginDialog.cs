/*
 * Declares a login dialog type with an OK-click handler method.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace FTPRushDesktop
{
    class LoginDialog : Dialog
    {
        public LoginDialog()
        {
        }
        public void OnOKClick(object sender, EventArgs args)
        {

        }
    }
}
