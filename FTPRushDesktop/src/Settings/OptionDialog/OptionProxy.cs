/*
 * Edits the list of proxy servers, the default proxy chosen from a dropdown, and a checkbox saved
 * as ByPassLocalAddress. The constructor makes the controls; Generate copies the stored proxies
 * into a working list, wires the handlers and lays out the page; SetControl rebuilds the dropdown
 * and grid from that list after each change. Add, edit and delete touch only the working list, and
 * Save hands it to Options.Setting with the dropdown index and checkbox state. The dropdown's
 * first item means no proxy, so a proxy at list index i sits at dropdown index i+1.
 */
using System.Collections.Generic;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushDesktop.Controls;
using Bitmap = Eto.Drawing.Bitmap;
using Options = FTPRushCore.Settings.Options;
using L = FTPRushCore.Settings.L;

namespace FTPRushDesktop.Settings.OptionDialog
{
    class OptionProxy:Section
    {
        private DropDown comboxProxy;
        private CheckBox checkBox;
        private GridView gridView;

        private List<Proxy> _proxyServers;
        private int _selectedIndex;

        public override void Save()
        {
            // Stores the working list object itself, not a copy, so Options.Setting.ProxyServers
            // and this page share it afterwards.
            Options.Setting.ProxyServers = _proxyServers;
            // The stored index counts the no-proxy entry: 0 means no proxy and 2 means the second
            // proxy in the list.
            Options.Setting.ProxyServerIndex = comboxProxy.SelectedIndex;
            Options.Setting.ByPassLocalAddress = checkBox.Checked.Value;
            base.Save();
        }

        public override Image GetImage()
        {
            return Bitmap.FromResource("FTPRushDesktop.Images.proxy.png").WithSize(16,16);
        }

        public override string GetText()
        {
            return Options.Lang[L.Text094_Proxy];
        }

        private void SetControl()
        {
            comboxProxy.Items.Clear();
            comboxProxy.Items.Add(new ListItem()
            {
                Text = Options.Lang[L.Text096_NoProxy]
            });
            foreach (Proxy p in _proxyServers)
            {
                comboxProxy.Items.Add(new ListItem()
                {
                    Text = p.Name
                });
            }
            // With two proxies and _selectedIndex 2, the dropdown shows the second proxy again
            // after the rebuild.
            comboxProxy.SelectedIndex = _selectedIndex;
            // The grid shows the working list itself; edit and delete use its selected row as an
            // index into that list.
            gridView.DataStore = _proxyServers;
        }


        public override Control Generate()
        {
            // Settings are copied item by item into the working list, so adding and deleting
            // change only the working list until Save.
            foreach (Proxy p in Options.Setting.ProxyServers)
            {
                _proxyServers.Add(p);
            }
            // Read before SetControl runs at the end of Generate, which selects this index in the
            // dropdown.
            _selectedIndex = Options.Setting.ProxyServerIndex;
            checkBox.Checked = Options.Setting.ByPassLocalAddress;
            // Remembers the user's choice, so the rebuild after an add or edit keeps it; the
            // empty list of a Clear is no choice.
            comboxProxy.SelectedIndexChanged += (sender, e) =>
            {
                if (comboxProxy.SelectedIndex != -1)
                    _selectedIndex = comboxProxy.SelectedIndex;
            };

            //all
            DynamicLayout layout = new DynamicLayout()
            {
                Padding = new Padding(10),
                DefaultSpacing = new Size(10,10)
            };

            //第一排
            Label lb1 = new Label()
            {
                Text = $"{Options.Lang[L.Text097_DefaultProxyForAll]}:",
                VerticalAlignment = VerticalAlignment.Center
            };
            Label lb2 = new Label()
            {
                Text = $"{Options.Lang[L.Text095_Proxies]}:",
                VerticalAlignment = VerticalAlignment.Center
            };
            //按钮
            Button buttonAdd = new Button
            {
                ToolTip = Options.Lang[L.Text073_Add],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_add.png").WithSize(24, 24),
                Width = 30,
                Height = 30,
                BackgroundColor = Colors.Transparent
            };
            buttonAdd.Click += (sender, e) =>
            {
                AddProxyDialog dialog = new AddProxyDialog(null);
                dialog.Title = $"{Options.Lang[L.Text201_New]} {Options.Lang[L.Text094_Proxy]}";
                dialog.ShowModal(OptionsDialog.OptionsWindow);
                // The new proxy is kept only when the dialog was confirmed and both name and host
                // are not empty; otherwise it is dropped.
                if (dialog.ResultOK && dialog.Proxy.Name != string.Empty && dialog.Proxy.Host != string.Empty)
                {
                    _proxyServers.Add(dialog.Proxy);
                }
                // Runs even after a cancel, rebuilding the dropdown and grid from the unchanged
                // list.
                SetControl();

            };
            Button buttonEdit = new Button
            {
                ToolTip = Options.Lang[L.Text075_Edit],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_edit.png").WithSize(24, 24),
                Width = 30,
                Height = 30,
                BackgroundColor = Colors.Transparent
            };
            buttonEdit.Click += (sender, e) =>
            {
                EditSelectedRow();
            };
            Button buttonDelete = new Button
            {
                ToolTip = Options.Lang[L.Text074_Delete],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_delete.png").WithSize(24, 24),
                Width = 30,
                Height = 30,
                BackgroundColor = Colors.Transparent
            };
            buttonDelete.Click += (sender, e) =>
            {
                // SelectedRow is -1 when no row is selected, in which case nothing is removed.
                int index = gridView.SelectedRow;
                if (index != -1)
                {
                    _proxyServers.RemoveAt(index);
                    // Removing an entry shifts the dropdown indexes of the entries after it, so
                    // the default falls back to no proxy rather than pointing at a different
                    // proxy.
                    _selectedIndex = 0;
                    SetControl();
                }
            };

            StackLayout layoutButton = new StackLayout()
            {
                Orientation = Orientation.Horizontal
            };
            layoutButton.Items.Add(buttonAdd);
            layoutButton.Items.Add(buttonEdit);
            layoutButton.Items.Add(buttonDelete);

            //control
            gridView.Columns.Add(new GridColumn
            {
                HeaderText = Options.Lang[L.Text214_Description],
                DataCell = new TextBoxCell("Name"),
                Sortable = true
            });
            gridView.Columns.Add(new GridColumn
            {
                HeaderText = Options.Lang[L.Text142_Host],
                DataCell = new TextBoxCell("Host"),
                Sortable = true
            });
            gridView.Columns.Add(new GridColumn
            {
                HeaderText = Options.Lang[L.Text215_Type],
                DataCell = new TextBoxCell("Type"),
                Sortable = true
            });
            gridView.Columns[0].Width = 166;
            gridView.Columns[1].Width = 166;
            gridView.Columns[2].Width = 125;
            // Double-clicking a row does the same as the edit button.
            gridView.MouseDoubleClick += (obj, e) =>
            {
                EditSelectedRow();
            };

            //Add control
            layout.AddSeparateRow(lb1, comboxProxy);
            // Starts a vertical section holding the button row and the grid; the grid is added
            // with vertical scaling so it takes the page's spare height.
            layout.BeginVertical(null, new Size(0,0), null, true);
            layout.AddSeparateRow(lb2, null, layoutButton);
            layout.Add(gridView, null, true);
            layout.EndBeginVertical();
            layout.AddRow(checkBox);

            // Runs after the handler is attached, so selecting _selectedIndex fires it and stores
            // the same index back.
            SetControl();
            
            DynamicLayout layoutBig = new DynamicLayout()
            {
                Rows =
                {
                    new Caption(Options.Lang[L.Text094_Proxy], 25),
                    new Frame(layout,500)
                }
            };
            return layoutBig;
        }

        /// <summary>
        /// Opens the proxy dialog on the selected entry and, when it is confirmed, puts the
        /// dialog's proxy at that index, with no name or host check as adding has. Does nothing
        /// when no row is selected.
        /// </summary>
        private void EditSelectedRow()
        {
            int index = gridView.SelectedRow;
            if (index != -1)
            {

                AddProxyDialog dialog = new AddProxyDialog(_proxyServers[index]);
                dialog.Title = $"{Options.Lang[L.Text179_Edit]} {Options.Lang[L.Text094_Proxy]}";
                dialog.ShowModal(OptionsDialog.OptionsWindow);
                if (dialog.ResultOK)
                {
                    _proxyServers[index] = dialog.Proxy;
                    SetControl();
                }
            }
        }

        /// <summary>
        /// Controls and the working list are created here, before Generate fills and lays them out.
        /// </summary>
        public OptionProxy()
        {
            comboxProxy = new DropDown()
            {
                Height = OptionsDialog.CONTROL_HEIGHT
            };
            checkBox = new CheckBox()
            {
                Text = Options.Lang[L.Text103_DefaultForAllProtocols]
            };
            gridView = new GridView();

            _proxyServers = new List<Proxy>();
        }
    }
}
