/*
 * Lets the user enter or edit one proxy and, when OK is pressed, builds a fresh Proxy from the
 * fields, so the object passed in is never changed; until then Proxy still holds the value given
 * to the constructor.
 */
using System;
using Eto.Forms;
using FTPRushCore.Models;
using FTPRushCore.Settings;

namespace FTPRushDesktop
{
    /// <summary>
    /// Asks for a proxy's name, type, host, port, user and password, starting from the given
    /// proxy, or empty for null. OK makes Proxy a new proxy from the fields.
    /// </summary>
    public class AddProxyDialog : EntryDialog
    {
        private readonly TextBox _nameBox, _hostBox, _userBox;
        private readonly PasswordBox _passwordBox;
        private readonly NumericStepper _portStepper;
        private readonly DropDown _typeDropDown;

        public Proxy Proxy { get; private set; }

        public AddProxyDialog(Proxy proxy)
        {
            Proxy = proxy;
            _nameBox = new TextBox { Width = 300, Text = proxy?.Name };
            _typeDropDown = new DropDown();
            // Type choices are the enum's names in declaration order, and an index is cast
            // straight to ProxyType both ways, which holds only while the enum's values run 0, 1,
            // 2 and so on.
            foreach (var type in Enum.GetNames(typeof(ProxyType)))
            {
                _typeDropDown.Items.Add(type);
            }
            _typeDropDown.SelectedIndex = (int)(proxy?.Type ?? ProxyType.HTTP);
            _hostBox = new TextBox { Text = proxy?.Host };
            // The port is kept within 1 to 65535 and starts at 8080 when no proxy is given.
            _portStepper = new NumericStepper { MinValue = 1, MaxValue = 65535, Value = proxy?.Port ?? 8080 };
            _userBox = new TextBox { Text = proxy?.Username };
            _passwordBox = new PasswordBox { Text = proxy?.Password };
            AddRow(L.Text214_Description, _nameBox);
            AddRow(L.Text215_Type, _typeDropDown);
            AddRow(L.Text142_Host, _hostBox);
            AddRow(L.Port, _portStepper);
            AddRow(L.User, _userBox);
            AddRow(L.Password, _passwordBox);
            AddButtons();
        }

        protected override void OK()
        {
            // Every field is copied into a new object, including empty text boxes.
            Proxy = new Proxy
            {
                Name = _nameBox.Text,
                Type = (ProxyType)_typeDropDown.SelectedIndex,
                Host = _hostBox.Text,
                Port = (int)_portStepper.Value,
                Username = _userBox.Text,
                Password = _passwordBox.Text
            };
            base.OK();
        }
    }
}
