/*
 * Asks the user what to do when a transfer target already exists. It shows the icon, name, size
 * and date of both the source and the target file, then offers four mutually exclusive actions and
 * an Always box. The caller reads ExistAction and AlwaysAction after the dialog closes. OK fills
 * both from the controls, while Cancel sets only ExistAction to Skip.
 */
using Eto.Drawing;
using Eto.Forms;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using System;

namespace FTPRushDesktop
{
    class AskActionDialog : Dialog
    {
        /// <summary>
        /// The three buttons after Overwrite are built with Overwrite as their controller, so all
        /// four form one group and checking one clears the others.
        /// </summary>
        private RadioButton Overwrite, Resume, Rename, Skip;
        private CheckBox Always;

        /// <summary>
        /// The caller reads this after closing; only the OK and Cancel handlers assign it.
        /// </summary>
        public TargetExist ExistAction { get; set; }
        public bool AlwaysAction { get; set; }

        public AskActionDialog(RushFileInfo source, RushFileInfo target)
        {
            DynamicLayout layout = new DynamicLayout
            {
                Spacing = new Size(40, 10),
                DefaultSpacing = new Size(15, 15),
                Padding = new Padding(20)
            };

            layout.AddRow(new Label() { Text = Options.Lang[L.Ask_file_exists] + "," + Options.Lang[L.Action], Width = 400 });

            layout.AddRow(new Label() { Text = Options.Lang[L.Source_file] });
            layout.AddSeparateRow(ImageManager.GetImage(source), new Label() { Text = source.Name });
            layout.AddSeparateRow(new Label() { Text = source.Size.FormatBytes() }, new Label() { Text = source.Date });
            layout.AddRow(null);

            layout.AddRow(new Label() { Text = Options.Lang[L.Target_file] });
            layout.AddSeparateRow(ImageManager.GetImage(target), new Label() { Text = target.Name });
            layout.AddSeparateRow(new Label() { Text = target.Size.FormatBytes() }, new Label() { Text = target.Date });
            layout.AddRow(null);

            Overwrite = new RadioButton() { Text = Options.Lang[L.Overwrite] };
            // Overwrite starts checked, so the group has a selection even if the user changes
            // nothing.
            Overwrite.Checked = true;
            Resume = new RadioButton(Overwrite) { Text = Options.Lang[L.Resume] };
            Rename = new RadioButton(Overwrite) { Text = Options.Lang[L.Rename] };
            Skip = new RadioButton(Overwrite) { Text = Options.Lang[L.Skip] };
            Always = new CheckBox() { Text = Options.Lang[L.Always] };

            layout.AddRow(Overwrite);
            layout.AddRow(Resume);
            layout.AddRow(Rename);
            layout.AddRow(Skip);
            layout.AddRow(Always);

            Button btnOK = new Button() { Text = Options.Lang[L.OK], Height = 32, Width = 98 };
            btnOK.Image = Bitmap.FromResource("FTPRushDesktop.Images.yes.png").WithSize(24, 24);
            btnOK.BackgroundColor = Colors.Transparent;
            Button btnCancel = new Button { Text = Options.Lang[L.Cancel], Height = 32, Width = 98 };
            btnCancel.Image = Bitmap.FromResource("FTPRushDesktop.Images.no.png").WithSize(24, 24);
            btnCancel.BackgroundColor = Colors.Transparent;
            btnOK.Click += (b, e) =>
            {
                // The buttons are tested in display order, and any state other than the first
                // three checked ends up as Skip.
                if (Overwrite.Checked)
                    ExistAction = TargetExist.Overwrite;
                else if (Resume.Checked)
                    ExistAction = TargetExist.Resume;
                else if (Rename.Checked)
                    ExistAction = TargetExist.Rename;
                else
                    ExistAction = TargetExist.Skip;
                // Checked is nullable, and a null state counts as not always.
                AlwaysAction = Always.Checked.HasValue ? Always.Checked.Value : false;

                this.Close();
            };
            btnCancel.Click += (b, e) =>
            {
                // Cancel is treated as skipping this file and leaves AlwaysAction untouched, so a
                // fresh dialog reports false.
                ExistAction = TargetExist.Skip;
                this.Close();
            };
            // The null cells on both sides act as spacers that keep the two buttons together in
            // the middle of the row.
            layout.AddSeparateRow(null, btnOK, btnCancel, null);

            Title = Options.Lang[L.Action];
            Content = layout;

            // Centres a window assumed to be 500 by 400, with the cast applied before integer
            // division; a 1920 by 1080 screen gives x = 710 and y = 340.
            var x = (int)(Screen.Bounds.Width - 500) / 2;
            var y = (int)(Screen.Bounds.Height - 400) / 2;
            Location = new Point(x, y);
        }
    }
}
