using Eto.Drawing;
using Eto.Forms;
using FTPRushCore.Models;
using FTPRushCore.Settings;

namespace FTPRushDesktop
{
    /// <summary>
    /// Asks for a file filter's mask and colour. Setting RushFileFilter before showing fills the
    /// fields; OK replaces it with a new filter, so a cancelled edit leaves the old one as it was.
    /// </summary>
    public class AddFileFilterDialog : EntryDialog
    {
        private readonly TextBox _maskBox;
        private readonly ColorPicker _colorPicker;
        private RushFileFilter _rushFileFilter;

        public RushFileFilter RushFileFilter
        {
            get => _rushFileFilter;
            set
            {
                _rushFileFilter = value;
                _maskBox.Text = value.Mask;
                _colorPicker.Value = Color.FromArgb(value.Color);
            }
        }

        public AddFileFilterDialog()
        {
            _maskBox = new TextBox { Width = 300 };
            _colorPicker = new ColorPicker { Value = Colors.Black };
            AddRow(L.FilterMask, _maskBox);
            AddRow(L.Color, _colorPicker);
            AddButtons();
        }

        protected override void OK()
        {
            _rushFileFilter = new RushFileFilter { Mask = _maskBox.Text, Color = _colorPicker.Value.ToArgb() };
            base.OK();
        }
    }
}
