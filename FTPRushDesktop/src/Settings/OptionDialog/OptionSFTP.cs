/*
 * Options page that edits the list of SFTP private key files. Generate copies the saved key files
 * into a private working list bound to a one-column grid of paths. The add and delete buttons
 * change only that list, so nothing reaches the settings until Save replaces the stored list with
 * it.
 */
using Eto.Drawing;
using Eto.Forms;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushDesktop.Controls;
using Renci.SshNet;
using System;
using System.Collections.Generic;

namespace FTPRushDesktop.Settings.OptionDialog
{
    class OptionSFTP : Section
    {
        private GridView _gridView;
        /// <summary>
        /// Working copy bound to the grid. Edits land here first, and Save copies them into
        /// Options.Setting.
        /// </summary>
        private List<SFTPKeyFile> _sftpFileList = new List<SFTPKeyFile>();

        /// <summary>
        /// Clears the stored list and refills it from the working copy, so deletions are kept as
        /// well as additions.
        /// </summary>
        public override void Save()
        {
            Options.Setting.SFTPKeyFiles.Clear();
            foreach(var item in _sftpFileList)
            {
                Options.Setting.SFTPKeyFiles.Add(item);
            }
            base.Save();
        }

        public override string GetText()
        {
            return "SFTP " + Options.Lang[L.Setting];
        }

        public override Image GetImage()
        {
            return Bitmap.FromResource("FTPRushDesktop.Images.Protocol.sftp.png").WithSize(16, 16);
        }

        public override Control Generate()
        {
            _gridView = new GridView();
            _gridView.Columns.Add(new GridColumn
            {
                HeaderText = Options.Lang[L.Path],
                DataCell = new TextBoxCell("Path"),
                Sortable = true

            }
            );
            _gridView.Columns[0].Width = 400;
            _gridView.Height = 360;

            // Seeds the working list from the saved settings before binding it to the grid.
            foreach (var item in Options.Setting.SFTPKeyFiles)
            {
                _sftpFileList.Add(item);
            }

            _gridView.DataStore = _sftpFileList;

            var btnAdd = new Button
            {
                ToolTip = Options.Lang[L.Add],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_add.png").WithSize(24, 24),
                Width = 30,
                Height = 30,
                BackgroundColor = Colors.Transparent
            };

            btnAdd.Click += (sender, e) =>
            {
                var addDialog = new AddSFTPKeyFileDialog();
                addDialog.Title = Options.Lang[L.NewPrivateSFTPKeyFile];
                addDialog.Icon = Icon.FromResource("FTPRushDesktop.Images.add.ico");
                addDialog.ShowModal(OptionsDialog.OptionsWindow);

                // A cancelled dialog or an empty path adds nothing.
                if (addDialog.ResultOK == true && addDialog.Path != string.Empty)
                {
                    // Duplicates are found by exact path string match, so the same file under a
                    // differently written path counts as new.
                    bool hasExists = false;
                    foreach (var keyFile in _sftpFileList)
                    {
                        if (keyFile.Path == addDialog.Path)
                        {
                            hasExists = true;
                            break;
                        }
                    }

                    if (hasExists == false)
                    {
                        try
                        {
                            // Loading the key through SSH.NET with the given password checks that
                            // the file is a readable key. If loading throws, the error message is
                            // shown and nothing is added.
                            new PrivateKeyFile(addDialog.Path, addDialog.Password);
                            _sftpFileList.Add(new SFTPKeyFile { Password = addDialog.Password, Path = addDialog.Path });
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message, MessageBoxType.Error);
                        }
                    }

                    // The list is a plain List<T> and raises no change events, so assigning it
                    // again is what brings the grid up to date.
                    _gridView.DataStore = _sftpFileList;
                }
            };

            var toolbuttonDelete = new Button
            {
                ToolTip = Options.Lang[L.Delete],
                Image = Bitmap.FromResource("FTPRushDesktop.Images.button_delete.png").WithSize(24, 24),
                Width = 30,
                Height = 30,
                BackgroundColor = Colors.Transparent
            };

            toolbuttonDelete.Click += (sender, e) =>
            {
                // SelectedRow is -1 when nothing is selected. The row index is used directly as
                // the index into the working list.
                int row = _gridView.SelectedRow;
                if (row != -1 && _sftpFileList.Count != 0)
                {
                    _sftpFileList.RemoveAt(row);
                    _gridView.DataStore = _sftpFileList;
                }
            };

            StackLayout toobarButtons = new StackLayout
            {
                Orientation = Orientation.Horizontal
            };
            toobarButtons.Items.Add(btnAdd);
            toobarButtons.Items.Add(toolbuttonDelete);

            DynamicLayout layoutKeyFile = new DynamicLayout
            {
                Padding = new Padding(10)
            };

            layoutKeyFile.AddSeparateRow(new Label
            {
                Text = Options.Lang[L.SSHPrivateKeyFile] + ":",
                VerticalAlignment = VerticalAlignment.Center
            },
              null,
              toobarButtons);

            layoutKeyFile.AddRow(_gridView);

            return new DynamicLayout
            {
                Rows =
                {
                    new Caption("SFTP " + Options.Lang[L.Setting], 25),
                    new Frame(layoutKeyFile, 500)
                }
            };
        }
    }
}
