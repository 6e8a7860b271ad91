/*
 * Modal dialog that asks for a remote file name to download, whether to queue it, and optionally a
 * different local name. Each way of closing goes through one of two paths: OK or Enter runs Save,
 * which copies the control values into the public properties and decides ResultOK; Cancel or
 * Escape sets ResultOK to false. The dialog closes either way, so callers must read ResultOK and
 * the properties after ShowModal returns.
 */
using Eto.Drawing;
using Eto.Forms;
using FTPRushCore.Settings;

namespace FTPRushDesktop
{
    public class ManualDownloadDialog : Dialog
    {
        public string FileName { get; set; }

        public bool Queue { get; set; }

        public bool SaveAs { get; set; }

        public string SaveAsFileName { get; set; }

        /// <summary>
        /// True only when Save ran and validation passed. Every close path calls Save or sets this
        /// to false before closing.
        /// </summary>
        public bool ResultOK { get; set; }

        Eto.Forms.TextBox fileName;

        Eto.Forms.TextBox textBoxSaveAsName;

        private CheckBox checkAddToQueue;

        private CheckBox checkDownloadAs;

        public ManualDownloadDialog()
        {
            this.Title = Options.Lang[L.Download];
            this.FileName = string.Empty;

            DynamicLayout contentLayout = new DynamicLayout
            {
                Spacing = new Size(10, 10),
                DefaultSpacing = new Size(15, 15),
                Padding = 10
            };

            fileName = new TextBox
            {
                Width = 200
            };

            textBoxSaveAsName = new TextBox
            {
                Width = 200,
                Visible = false
            };

            checkAddToQueue = new CheckBox
            {
                Text = Options.Lang[L.AddDownloadQueue]
            };
            checkDownloadAs = new CheckBox
            {
                Text = Options.Lang[L.DownloadAs]
            };



            Label newName = new Label
            {
                Text = Options.Lang[L.NewFileName] + ":",
                VerticalAlignment = VerticalAlignment.Center
            };
            // The new-name label and text box start hidden and are shown only while "download as"
            // is checked.
            newName.Visible = false;

            // Keeps the rename row's visibility and the SaveAs property in step with the checkbox.
            // Save reads the checkbox again anyway, so SaveAs ends up correct even if this handler
            // never fires.
            checkDownloadAs.CheckedChanged += (sender, args) =>
            {
                if (checkDownloadAs.Checked == true)
                {
                    textBoxSaveAsName.Visible = true;
                    newName.Visible = true;
                    this.SaveAs = true;
                }
                else
                {
                    textBoxSaveAsName.Visible = false;
                    newName.Visible = false;
                    this.SaveAs = false;
                }
            };

            contentLayout.AddRow(new Label
            {
                Text = Options.Lang[L.File] + ":",
                VerticalAlignment = VerticalAlignment.Center
            });
            contentLayout.AddRow(fileName);
            contentLayout.AddRow(checkAddToQueue);
            contentLayout.AddRow(checkDownloadAs);
            contentLayout.AddSeparateRow(newName, textBoxSaveAsName);
            // A null row with yscale takes up leftover vertical space, pushing the button row to
            // the bottom.
            contentLayout.Add(null, yscale: true);

            // Enter accepts and Escape cancels straight from the text box, matching the
            // dialog-level OnKeyDown handling.
            fileName.KeyDown += (sender, args) =>
            {
                if (args.Key == Keys.Enter)
                {
                    Save();
                    Close();
                }
                else if(args.Key == Keys.Escape)
                {
                    this.ResultOK = false;
                    Close();
                }
            };

            textBoxSaveAsName.KeyDown += (sender, args) =>
            {
                if (args.Key == Keys.Enter)
                {
                    Save();
                    Close();
                }
                else if(args.Key == Keys.Escape)
                {
                    this.ResultOK = false;
                    Close();
                }
            };

            var ok = new Button
            {
                Text = Options.Lang[L.OK],
                ToolTip = "Ctrl + Enter",
                Height = 32,
                Width = 98,
                Image = ImageManager.Yes,
                BackgroundColor = Colors.Transparent,

            };

            var cancel = new Button
            {
                Text = Options.Lang[L.Cancel],
                ToolTip = "Esc",
                Height = 32,
                Width = 98,
                Image = ImageManager.No,
                BackgroundColor = Colors.Transparent,
            };

            ok.Click += (b, e) =>
            {
                Save();
                Close();
            };
            cancel.Click += (b, e) =>
            {
                this.ResultOK = false;
                Close();
            };

            


            // The null cells on either side act as flexible space, centering the two buttons.
            contentLayout.AddSeparateRow(null, ok, cancel, null);


            this.Content = contentLayout;
            this.Height = 250;
            this.Width = 300;
        }

       



        /// <summary>
        /// Sets ResultOK true first, then clears it if a check fails. For example, FileName "a.txt"
        /// with "download as" checked and an empty new name gives ResultOK false, while the other
        /// properties still hold what was typed.
        /// </summary>
        private void Save()
        {
            this.ResultOK = true;
            this.FileName = fileName.Text;
            // Checked is a nullable bool here, so .Value reads the two-state checkbox's current
            // state.
            this.Queue = checkAddToQueue.Checked.Value;
            SaveAs = checkDownloadAs.Checked.Value;
            SaveAsFileName = textBoxSaveAsName.Text;
            if(string.IsNullOrEmpty(this.FileName))
            {
                this.ResultOK = false;
            }

            if(SaveAs == true && string.IsNullOrEmpty(this.SaveAsFileName) == true)
            {
                this.ResultOK = false;
            }
        }

        /// <summary>
        /// Enter runs the same Save-and-close path as the OK button, and Escape the same path as
        /// Cancel, wherever focus is in the dialog.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            if (e.Key == Keys.Enter)
            {
                Save();
                Close();
            }
            else if(e.Key == Keys.Escape)
            {
                this.ResultOK = false;
                Close();
            }
        }
    }
}
