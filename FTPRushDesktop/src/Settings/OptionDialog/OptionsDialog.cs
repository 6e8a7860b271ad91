/*
 * Builds the preferences dialog: a tree of sections from RootSection on the left, whose selected
 * item's Panel is swapped into the splitter's right side, with OK and Cancel buttons below. OK
 * saves the sections and both option stores, then refreshes the main form before closing; Cancel
 * only closes. The static OptionsWindow points at the open dialog from construction until it
 * closes.
 */
using System;
using Eto.Forms;
using Eto.Drawing;
using FTPRushCore;
using Newtonsoft.Json;
using FTPRushDesktop.Settings;
using FTPRushDesktop.Controls;
using FTPRushCore.Settings;

namespace FTPRushDesktop.Settings.OptionDialog
{
    class OptionsDialog: Dialog
    {
        /// <summary>
        /// This is static and not const, so the first dialog built off macOS lowers it to 25 for
        /// every later reader.
        /// </summary>
        public static int CONTROL_HEIGHT = 30;
        public const int BUTTON_HEIGHT = 32;
        public const int BUTTON_WIDTH = 98;
        public const int SPACE = 10;
        public const int LEFTVIEW_HEIGHT = 500;
        public const int LEFTVIEW_ROWHEIGHT = 30;
        public const int LEFTVIEW_WIDTH = 206;
        public const int RIGHT_WIDTH = 500;

        /// <summary>
        /// OK sets this to true and Cancel sets it to false; closing any other way leaves the prior
        /// value.
        /// </summary>
        public bool ResultOK { get; set; }
        
        /// <summary>
        /// Holds the open dialog, or null; it is assigned at the end of the constructor and cleared
        /// in OnClosed.
        /// </summary>
        public static OptionsDialog OptionsWindow = null;

        RootSection rootSection;

        TreeGridView leftview;

        public OptionsDialog()
        {
            if (Rush.DeviceOS != DeviceOS.MacOS)
            {
                CONTROL_HEIGHT = 25;
            }
            rootSection = new RootSection();
            GenerateContent();
            Resizable = false;
            OptionsWindow = this;
        }

        protected override void OnClosed(EventArgs e)
        {
            OptionsWindow = null;
            base.OnClosed(e);
        }

        public void SelectBookmarkPage()
        {
            // Picks the page by row index, so it depends on the order of the items RootSection
            // builds.
            leftview.SelectRow(5);
        }

        public void GenerateContent()
        {
            Title = Options.Lang[L.LE_PREFERENCES];

            Icon = Icon.FromResource("FTPRushDesktop.Images.setting.ico");

            var splitter1 = new Splitter {

            };

            leftview = new TreeGridView
            {
                ShowHeader = false,
                Columns = {
                    new GridColumn
                    {
                        DataCell = new ImageTextCell
                        {
                            ImageBinding = Binding.Property((SectionTreeItem r) => r.Image),
                            TextBinding = Binding.Delegate((SectionTreeItem r) => r.Text)
                        }
                    }
                },
                Height = LEFTVIEW_HEIGHT,
                Width = LEFTVIEW_WIDTH,
            };

            Panel groupbox1 = new Panel();
            groupbox1.Content = leftview;
            groupbox1.Width = LEFTVIEW_WIDTH;

            splitter1.Panel1 = groupbox1;
            // The left pane may shrink to 103, while the right pane keeps at least LEFTVIEW_WIDTH.
            splitter1.Panel1MinimumSize = 103;
            splitter1.Panel2MinimumSize = LEFTVIEW_WIDTH;


            // Each selection shows that section's own Panel on the right; if the cast gives null,
            // the current panel stays.
            leftview.SelectedItemChanged += (object obj, EventArgs sender) =>
            {
                SectionTreeItem item = leftview.SelectedItem as SectionTreeItem;
                if (item != null)
                {
                    splitter1.Panel2 = item.Panel;
                }
            };

            leftview.DataStore = new SectionTreeItem(rootSection);

            // After selecting row 0, the first page is also assigned directly, so the right side
            // is filled when the dialog opens.
            leftview.SelectedRow = 0;
            splitter1.Panel2 = (leftview.SelectedItem as SectionTreeItem).Panel;

            var save = new Button
            {
                Text = Options.Lang[L.LE_OK],
                Height = BUTTON_HEIGHT,
                Width = BUTTON_WIDTH,
                Image = Bitmap.FromResource("FTPRushDesktop.Images.save.png").WithSize(24,24),
                BackgroundColor = Colors.Transparent,
            };

            var cancel = new Button
            {
                Text = Options.Lang[L.LE_CANCEL],
                Height = BUTTON_HEIGHT,
                Width = BUTTON_WIDTH,
                Image = Bitmap.FromResource("FTPRushDesktop.Images.no.png").WithSize(24,24),
                BackgroundColor = Colors.Transparent,
            };
            cancel.Click += (object b, EventArgs e) =>
            {
                ResultOK = false;
                this.Close();
            };

            // The section pages save first, then Options and DesktopOptions persist, then the main
            // form re-applies options, and only then does the dialog close.
            save.Click += (object b, EventArgs e) =>
            {
                ResultOK = true;
                rootSection.Save();
                Options.Save();
                DesktopOptions.SaveOption();
                ((MainForm)Application.Instance.MainForm).UpdateOption();
                this.Close();
            };

            DynamicLayout absolute = new DynamicLayout
            {
                Spacing = new Size(SPACE, SPACE),
                Padding = new Padding(SPACE),

            };

            absolute.BeginVertical(spacing: new Size(SPACE, SPACE));
            absolute.Add(splitter1, true);
            absolute.EndVertical();

            absolute.BeginVertical(spacing: new Size(SPACE, SPACE));
            {
                absolute.BeginHorizontal();
                // A null cell that scales horizontally takes up the spare width and pushes OK and
                // Cancel to the right edge.
                absolute.Add(null, true);
                absolute.Add(save, false, false);
                absolute.Add(cancel, false, false);
                absolute.EndHorizontal();
            }
            absolute.EndVertical();

            Content = absolute;

            // Centers the dialog by the constant sizes, not measured ones: on a 1920x1080 screen,
            // x = (1920 - 706) / 2 = 607 and y = (1080 - 532) / 2 = 274.
            int x = (int)(this.Screen.Bounds.Width - (RIGHT_WIDTH + LEFTVIEW_WIDTH)) / 2;
            int y = (int)(this.Screen.Bounds.Height - (LEFTVIEW_HEIGHT + BUTTON_HEIGHT)) / 2;
            this.Location = new Point(x, y);

        }
    }
}
