/*
 * Tests that drive the desktop dialogs through the UI helper. Each test starts the call that opens
 * a dialog, then hands UI.After an action that finds the dialog by its localized title, fills its
 * controls and clicks a localized button. The test then checks what the call returned. The OK path
 * and the cancel path are both covered, and a cancelled prompt must give back its defaults rather
 * than partial input.
 */
using System;
using System.Threading.Tasks;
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
        public async Task PasswordPromptAnswersWithTheTypedLoginOrNullsWhenCancelledAndErrorsShowAMessage()
        {
            // The instance is made only for its side effects and is never kept.
            new TestFolder();
            UI.Run(() => Rush.GuiHelperImplementation = new GUIHelper());
            var server = new Server { Host = "127.0.0.1", Username = "alice" };
            // The task is awaited only after the UI.After action has been queued, so it is the
            // typed login that completes it.
            var asked = Rush.AskPassWord(server);
            int[] grown = null;
            UI.After(() =>
            {
                var dialog = UI.Dialog(Options.Lang[L.LOGIN_NEED_PASS]);
                var password = UI.Find<PasswordBox>(dialog);
                var ok = UI.Find<Button>(dialog, b => b.Text == Options.Lang[L.OK]);
                var before = new[] { password.Width, password.Bounds.X, ok.Bounds.X };
                dialog.Width += 100;
                // Each entry is an after-minus-before difference for the same control. For
                // example, a field 200 wide that becomes 300 gives 100, and an OK button moving
                // from 40 to 90 gives 50.
                grown = new[] { password.Width - before[0], password.Bounds.X - before[1], ok.Bounds.X - before[2] };
                password.Text = "secret";
                UI.Click(dialog, Options.Lang[L.OK]);
            });
            Assert.Equal(Tuple.Create("alice", "secret"), await asked);
            // The grown dialog's room goes to the last column, the text fields, and to the empty
            // cells on both sides of the buttons in equal parts.
            Assert.Equal(new[] { 100, 0, 50 }, grown);

            var cancelled = Rush.AskPassWord(server);
            UI.After(() => UI.Click(UI.Dialog(Options.Lang[L.LOGIN_NEED_PASS]), Options.Lang[L.CANCEL]));
            // Cancel yields two nulls, not the server's stored username with an empty password.
            Assert.Equal(Tuple.Create<string, string>(null, null), await cancelled);

            Rush.ReportError("login failed");
            UI.Run(() => { });
            Assert.Equal("login failed", UI.LastMessage);
        }

        [Fact]
        public async Task AskDialogAnswersTheChosenActionAndAlwaysAndCancelSkips()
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
                // The dialog holds a single CheckBox, found by type alone, and checking it is what
                // makes Always true below.
                UI.Find<CheckBox>(dialog).Checked = true;
                UI.Click(dialog, Options.Lang[L.OK]);
            });
            var chosen = await answer;
            Assert.Equal(TargetExist.Resume, chosen.TaskExist);
            Assert.True(chosen.Always);

            var cancelled = UI.Run(() => gui.AskFileExistAction(source, target));
            // Cancel maps to Skip with Always false, whatever the file sizes are.
            UI.After(() => UI.Click(UI.Dialog(Options.Lang[L.Action]), Options.Lang[L.Cancel]));
            var skipped = await cancelled;
            Assert.Equal(TargetExist.Skip, skipped.TaskExist);
            Assert.False(skipped.Always);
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
                    // The host field is located by its current text, so this depends on the dialog
                    // showing old.Host unchanged.
                    UI.Find<TextBox>(dialog, t => t.Text == "127.0.0.1").Text = "localhost";
                    UI.Find<NumericStepper>(dialog).Value = 1080;
                    // Setting the index to the enum's integer assumes the drop-down lists the
                    // types in ProxyType order.
                    UI.Find<DropDown>(dialog).SelectedIndex = (int)ProxyType.SOCKS5;
                    UI.Click(dialog, Options.Lang[L.OK]);
                });
                // ShowModal blocks inside UI.Run until the queued action clicks a button, so the
                // edits happen while the dialog is modal.
                dialog.ShowModal();
                return dialog;
            });
            Assert.True(edited.ResultOK);
            // The name was never edited, so it must carry over from the old proxy.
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
            // Same checks identity: on cancel, the dialog hands back the very object it was given,
            // not a copy.
            Assert.Same(old, cancelled.Proxy);
        }
    }
}
