using System;
using Eto.Forms;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushDesktop;
using Xunit;

namespace FTPRush.Tests
{
    public class DialogTests
    {
        [Fact]
        public void PasswordPromptAnswersWithTheTypedLoginOrNullsWhenCancelledAndErrorsShowAMessage()
        {
            new TestFolder();
            UI.Run(() => Rush.GuiHelperImplementation = new GUIHelper());
            var server = new Server { Host = "127.0.0.1", Username = "alice" };
            var asked = Rush.AskPassWord(server);
            UI.After(() =>
            {
                var dialog = UI.Dialog(Options.Lang[L.LOGIN_NEED_PASS]);
                UI.Find<PasswordBox>(dialog).Text = "secret";
                UI.Click(dialog, Options.Lang[L.OK]);
            });
            Assert.Equal(Tuple.Create("alice", "secret"), asked.Result);

            var cancelled = Rush.AskPassWord(server);
            UI.After(() => UI.Click(UI.Dialog(Options.Lang[L.LOGIN_NEED_PASS]), Options.Lang[L.CANCEL]));
            Assert.Equal(Tuple.Create<string, string>(null, null), cancelled.Result);

            Rush.ReportError("login failed");
            UI.Run(() => { });
            Assert.Equal("login failed", UI.LastMessage);
        }

        [Fact]
        public void AskDialogAnswersTheChosenActionAndAlwaysAndCancelSkips()
        {
            new TestFolder();
            var gui = UI.Run(() => new GUIHelper());
            var source = new RushFileInfo { Name = "a.bin", Size = 10 };
            var target = new RushFileInfo { Name = "a.bin", Size = 4 };
            var answer = UI.Run(() => gui.AskFileExistAction(source, target));
            UI.After(() =>
            {
                var dialog = UI.Dialog(Options.Lang[L.Action]);
                UI.Find<RadioButton>(dialog, r => r.Text == Options.Lang[L.Resume]).Checked = true;
                UI.Find<CheckBox>(dialog).Checked = true;
                UI.Click(dialog, Options.Lang[L.OK]);
            });
            Assert.Equal(TargetExist.Resume, answer.Result.TaskExist);
            Assert.True(answer.Result.Always);

            var cancelled = UI.Run(() => gui.AskFileExistAction(source, target));
            UI.After(() => UI.Click(UI.Dialog(Options.Lang[L.Action]), Options.Lang[L.Cancel]));
            Assert.Equal(TargetExist.Skip, cancelled.Result.TaskExist);
            Assert.False(cancelled.Result.Always);
        }

        [Fact]
        public void ProxyDialogReturnsTheEditedProxyOnOkAndKeepsTheOldOneOnCancel()
        {
            new TestFolder();
            var old = new Proxy { Name = "office", Host = "127.0.0.1", Port = 3128, Type = ProxyType.HTTP };
            var edited = UI.Run(() =>
            {
                var dialog = new AddProxyDialog(old);
                UI.After(() =>
                {
                    UI.Find<TextBox>(dialog, t => t.Text == "127.0.0.1").Text = "localhost";
                    UI.Find<NumericStepper>(dialog).Value = 1080;
                    UI.Find<DropDown>(dialog).SelectedIndex = (int)ProxyType.SOCKS5;
                    UI.Click(dialog, Options.Lang[L.OK]);
                });
                dialog.ShowModal();
                return dialog;
            });
            Assert.True(edited.ResultOK);
            Assert.Equal("office", edited.Proxy.Name);
            Assert.Equal("localhost", edited.Proxy.Host);
            Assert.Equal(1080, edited.Proxy.Port);
            Assert.Equal(ProxyType.SOCKS5, edited.Proxy.Type);

            var cancelled = UI.Run(() =>
            {
                var dialog = new AddProxyDialog(old);
                UI.After(() => UI.Click(dialog, Options.Lang[L.CANCEL]));
                dialog.ShowModal();
                return dialog;
            });
            Assert.False(cancelled.ResultOK);
            Assert.Same(old, cancelled.Proxy);
        }
    }
}
