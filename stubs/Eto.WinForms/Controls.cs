// Stand-in Eto platform (see Platform.cs): labels, buttons, check and radio boxes, text fields, steppers, drop-downs and images.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using sd = System.Drawing;
using swf = System.Windows.Forms;

namespace Eto.WinForms
{
    /// <summary>Text, text colour and font of a control that shows a caption or holds text.</summary>
    abstract class TextBase<TC, TW, TCb> : ControlHandler<TC, TW, TCb>
        where TC : swf.Control where TW : Control where TCb : Control.ICallback
    {
        protected override TC CreateControl()
        {
            var control = base.CreateControl();
            if (Callback is TextControl.ICallback text)
                control.TextChanged += (s, e) => text.OnTextChanged((TextControl)(object)Widget, EventArgs.Empty);
            return control;
        }

        public virtual string Text
        {
            get => Control.Text;
            set => OnUI(() => Resize(() => Control.Text = value));
        }

        public Color TextColor
        {
            get => Control.ForeColor.ToEto();
            set => Control.ForeColor = value.ToSD();
        }

        public bool UseMnemonic { get; set; }
        public bool AlwaysShowMnemonic { get; set; }

        protected sd.Size Measure(string text, int width = int.MaxValue) =>
            swf.TextRenderer.MeasureText(string.IsNullOrEmpty(text) ? " " : text, Control.Font, new sd.Size(width, int.MaxValue),
                width == int.MaxValue ? swf.TextFormatFlags.SingleLine : swf.TextFormatFlags.WordBreak);
    }

    class LabelHandler : TextBase<swf.Label, Label, Label.ICallback>, Label.IHandler
    {
        TextAlignment align;
        VerticalAlignment valign = VerticalAlignment.Top;

        // as Eto's labels do, "&&" shows one "&"
        protected override swf.Label CreateControl() =>
            new swf.Label { AutoSize = false, UseMnemonic = true, BackColor = sd.Color.Transparent, Padding = swf.Padding.Empty };

        public override Color BackgroundColor
        {
            get => base.BackgroundColor;
            set
            {
                base.BackgroundColor = value;
                if (value.A == 0) Control.BackColor = sd.Color.Transparent;
            }
        }

        public TextAlignment TextAlignment
        {
            get => align;
            set => Control.TextAlign = Conv.Align(align = value, valign);
        }

        public VerticalAlignment VerticalAlignment
        {
            get => valign;
            set => Control.TextAlign = Conv.Align(align, valign = value);
        }

        public WrapMode Wrap { get; set; } = WrapMode.Word;
        /// <summary>
        /// Trimming is only stored in this stub and never applied to the native label. In Eto, a
        /// label whose text does not fit is trimmed according to this setting.
        /// </summary>
        public TextTrimming Trimming { get; set; }

        protected override SizeF NaturalSize(SizeF availableSize)
        {
            bool wrap = Wrap != WrapMode.None && availableSize.Width > 0 && availableSize.Width < 10000;
            return Measure(Control.Text, wrap ? (int)availableSize.Width : int.MaxValue).ToEto();
        }
    }

    /// <summary>Button and ToggleButton: text, image and its position, minimum size, Click.</summary>
    abstract class ButtonBase<TC, TW, TCb> : TextBase<TC, TW, TCb>, Button.IHandler
        where TC : swf.ButtonBase where TW : Button where TCb : Button.ICallback
    {
        Image image;
        ButtonImagePosition position;

        protected override TC CreateControl()
        {
            var button = base.CreateControl();
            button.Click += (s, e) => Callback.OnClick(Widget, EventArgs.Empty);
            return button;
        }

        public Image Image
        {
            get => image;
            set => Resize(() =>
            {
                Control.Image = (image = value).ToSD();
                ImagePosition = position;
            });
        }

        public ButtonImagePosition ImagePosition
        {
            get => position;
            set
            {
                position = value;
                Control.ImageAlign = string.IsNullOrEmpty(Control.Text) || value == ButtonImagePosition.Overlay ? sd.ContentAlignment.MiddleCenter : sd.ContentAlignment.MiddleLeft;
                Control.TextImageRelation = value == ButtonImagePosition.Left ? swf.TextImageRelation.ImageBeforeText
                    : value == ButtonImagePosition.Right ? swf.TextImageRelation.TextBeforeImage
                    : value == ButtonImagePosition.Above ? swf.TextImageRelation.ImageAboveText
                    : value == ButtonImagePosition.Below ? swf.TextImageRelation.TextAboveImage : swf.TextImageRelation.Overlay;
            }
        }

        public bool ImageNextToText { get; set; }
        public Size MinimumSize { get; set; } = new Size(80, 26);

        public override string Text
        {
            get => base.Text;
            set
            {
                base.Text = value;
                ImagePosition = position;
            }
        }

        protected override SizeF NaturalSize(SizeF availableSize)
        {
            var text = string.IsNullOrEmpty(Control.Text) ? sd.Size.Empty : Measure(Control.Text);
            var img = Control.Image?.Size ?? sd.Size.Empty;
            var size = new Size(text.Width + img.Width + 12, Math.Max(text.Height, img.Height) + 8);
            return string.IsNullOrEmpty(Control.Text) ? size : Size.Max(size, MinimumSize);
        }
    }

    class ButtonHandler : ButtonBase<swf.Button, Button, Button.ICallback>
    {
    }

    class ToggleButtonHandler : ButtonBase<swf.CheckBox, ToggleButton, ToggleButton.ICallback>, ToggleButton.IHandler
    {
        protected override swf.CheckBox CreateControl()
        {
            var toggle = base.CreateControl();
            toggle.Appearance = swf.Appearance.Button;
            toggle.TextAlign = sd.ContentAlignment.MiddleCenter;
            toggle.CheckedChanged += (s, e) => Callback.OnCheckedChanged(Widget, EventArgs.Empty);
            return toggle;
        }

        public bool Checked
        {
            get => Control.Checked;
            set => Control.Checked = value;
        }
    }

    class LinkButtonHandler : TextBase<swf.LinkLabel, LinkButton, LinkButton.ICallback>, LinkButton.IHandler
    {
        protected override swf.LinkLabel CreateControl()
        {
            var link = new swf.LinkLabel { AutoSize = false, BackColor = sd.Color.Transparent };
            link.LinkClicked += (s, e) => Callback.OnClick(Widget, EventArgs.Empty);
            return link;
        }

        public Color DisabledTextColor { get; set; }
        public WrapMode Wrap { get; set; }
        public TextTrimming Trimming { get; set; }
        protected override SizeF NaturalSize(SizeF availableSize) => Measure(Control.Text).ToEto();
    }

    class CheckBoxHandler : TextBase<swf.CheckBox, CheckBox, CheckBox.ICallback>, CheckBox.IHandler
    {
        protected override swf.CheckBox CreateControl()
        {
            var check = base.CreateControl();
            check.CheckStateChanged += (s, e) => Callback.OnCheckedChanged(Widget, EventArgs.Empty);
            return check;
        }

        public bool? Checked
        {
            get => Control.CheckState == swf.CheckState.Indeterminate ? (bool?)null : Control.Checked;
            set => OnUI(() => Control.CheckState = value == null ? swf.CheckState.Indeterminate : value.Value ? swf.CheckState.Checked : swf.CheckState.Unchecked);
        }

        public bool ThreeState
        {
            get => Control.ThreeState;
            set => Control.ThreeState = value;
        }

        protected override SizeF NaturalSize(SizeF availableSize) => (Measure(Control.Text) + new sd.Size(22, 4)).ToEto();
    }

    /// <summary>Radio buttons grouped by their controller, not by their native parent.</summary>
    class RadioButtonHandler : TextBase<swf.RadioButton, RadioButton, RadioButton.ICallback>, RadioButton.IHandler
    {
        List<RadioButtonHandler> group;

        protected override swf.RadioButton CreateControl()
        {
            var radio = new swf.RadioButton { AutoCheck = false };
            radio.Click += (s, e) =>
            {
                Checked = true;
                Callback.OnClick(Widget, EventArgs.Empty);
            };
            radio.CheckedChanged += (s, e) => Callback.OnCheckedChanged(Widget, EventArgs.Empty);
            return radio;
        }

        public void Create(RadioButton controller)
        {
            group = (controller?.Handler as RadioButtonHandler)?.Group ?? new List<RadioButtonHandler>();
            group.Add(this);
        }

        List<RadioButtonHandler> Group => group ?? (group = new List<RadioButtonHandler> { this });

        public bool Checked
        {
            get => Control.Checked;
            set
            {
                if (value)
                    foreach (var other in Group)
                        if (other != this) other.Control.Checked = false;
                Control.Checked = value;
            }
        }

        protected override SizeF NaturalSize(SizeF availableSize) => (Measure(Control.Text) + new sd.Size(22, 4)).ToEto();
    }

    /// <summary>A one-line text field: TextBox and PasswordBox.</summary>
    abstract class EntryBase<TW, TCb> : TextBase<swf.TextBox, TW, TCb>
        where TW : Control where TCb : Control.ICallback
    {
        public bool ReadOnly
        {
            get => Control.ReadOnly;
            set => Control.ReadOnly = value;
        }

        public int MaxLength
        {
            get => Control.MaxLength;
            set => Control.MaxLength = value;
        }

        protected override SizeF NaturalSize(SizeF availableSize) => new SizeF(100, Control.PreferredHeight);
    }

    class TextBoxHandler : EntryBase<TextBox, TextBox.ICallback>, TextBox.IHandler
    {
        public void SelectAll() => Control.SelectAll();
        public int GetCharacterIndex(PointF point) => Control.GetCharIndexFromPosition(Point.Round(point).ToSD());
        /// <summary>
        /// PlaceholderText is only stored in this stub and nothing is drawn. In Eto, an empty text
        /// box shows this text in place of its content.
        /// </summary>
        public string PlaceholderText { get; set; }

        public int CaretIndex
        {
            get => Control.SelectionStart;
            set => Control.Select(value, 0);
        }

        public Range<int> Selection
        {
            get => new Range<int>(Control.SelectionStart, Control.SelectionStart + Control.SelectionLength - 1);
            set => Control.Select(value.Start, value.End - value.Start + 1);
        }

        public bool ShowBorder
        {
            get => Control.BorderStyle != swf.BorderStyle.None;
            set => Control.BorderStyle = value ? swf.BorderStyle.Fixed3D : swf.BorderStyle.None;
        }

        public TextAlignment TextAlignment
        {
            get => (TextAlignment)Control.TextAlign;
            set => Control.TextAlign = value == TextAlignment.Left ? swf.HorizontalAlignment.Left : value == TextAlignment.Center ? swf.HorizontalAlignment.Center : swf.HorizontalAlignment.Right;
        }

        /// <summary>
        /// AutoSelectMode is only stored in this stub, so focusing the box never selects its text.
        /// Eto uses the mode to decide when the text box selects all of its text.
        /// </summary>
        public AutoSelectMode AutoSelectMode { get; set; }

        public bool AlwaysShowSelection
        {
            get => !Control.HideSelection;
            set => Control.HideSelection = !value;
        }
    }

    class PasswordBoxHandler : EntryBase<PasswordBox, TextControl.ICallback>, PasswordBox.IHandler
    {
        protected override swf.TextBox CreateControl()
        {
            var box = base.CreateControl();
            box.PasswordChar = '*';
            return box;
        }

        public char PasswordChar
        {
            get => Control.PasswordChar;
            set => Control.PasswordChar = value;
        }
    }

    /// <summary>TextArea on a multi-line text box; RichTextArea shares it.</summary>
    abstract class TextAreaBase<TC, TW, TCb> : TextBase<TC, TW, TCb>, TextArea.IHandler
        where TC : swf.TextBoxBase where TW : TextArea where TCb : TextArea.ICallback
    {
        protected override TC CreateControl()
        {
            var box = base.CreateControl();
            box.Multiline = true;
            box.AcceptsTab = true;
            box.WordWrap = true;
            return box;
        }

        /// <summary>Adds text at the end; without scrollToCursor the caret and selection stay where they were.</summary>
        public void Append(string text, bool scrollToCursor)
        {
            int start = Control.SelectionStart, length = Control.SelectionLength;
            Control.AppendText(text);
            if (!scrollToCursor) Control.Select(start, length);
        }

        public void SelectAll() => Control.SelectAll();

        public void ScrollTo(Range<int> range)
        {
            Control.Select(range.Start, 0);
            Control.ScrollToCaret();
        }

        public void ScrollToStart() => ScrollTo(new Range<int>(0, 0));
        public void ScrollToEnd() => ScrollTo(new Range<int>(Control.TextLength, Control.TextLength));

        public bool ReadOnly
        {
            get => Control.ReadOnly;
            set => Control.ReadOnly = value;
        }

        public bool Wrap
        {
            get => Control.WordWrap;
            set => Control.WordWrap = value;
        }

        public string SelectedText
        {
            get => Control.SelectedText;
            set => Control.SelectedText = value;
        }

        public Range<int> Selection
        {
            get => new Range<int>(Control.SelectionStart, Control.SelectionStart + Control.SelectionLength - 1);
            set => Control.Select(value.Start, value.End - value.Start + 1);
        }

        public int CaretIndex
        {
            get => Control.SelectionStart;
            set => Control.Select(value, 0);
        }

        public bool AcceptsTab
        {
            get => Control.AcceptsTab;
            set => Control.AcceptsTab = value;
        }

        public virtual bool AcceptsReturn { get; set; } = true;
        public TextReplacements TextReplacements { get; set; }
        public TextReplacements SupportedTextReplacements => TextReplacements.None;
        /// <summary>
        /// TextAlignment, SpellCheck and Border are only stored in this stub and never reach the
        /// native box. In Eto, TextAlignment aligns the text area's content.
        /// </summary>
        public TextAlignment TextAlignment { get; set; }
        public bool SpellCheck { get; set; }
        public bool SpellCheckIsSupported => false;
        public BorderType Border { get; set; }
        public int TextLength => Control.TextLength;
        protected override SizeF NaturalSize(SizeF availableSize) => new SizeF(100, 60);
    }

    class TextAreaHandler : TextAreaBase<swf.TextBox, TextArea, TextArea.ICallback>
    {
        protected override swf.TextBox CreateControl()
        {
            var box = base.CreateControl();
            box.ScrollBars = swf.ScrollBars.Vertical;
            box.AcceptsReturn = true;
            return box;
        }

        public override bool AcceptsReturn
        {
            get => Control.AcceptsReturn;
            set => Control.AcceptsReturn = value;
        }
    }

    /// <summary>RichTextArea on RichTextBox; it is its own text buffer (colouring ranges of text).</summary>
    class RichTextAreaHandler : TextAreaBase<swf.RichTextBox, RichTextArea, TextArea.ICallback>, RichTextArea.IHandler, ITextBuffer
    {
        public ITextBuffer Buffer => this;

        /// <summary>Mono's box, when its font is set, also paints all its text in its ForeColor (TextBoxBase's FontChanged handler); that handler is taken off.</summary>
        protected override swf.RichTextBox CreateControl()
        {
            var box = base.CreateControl();
            box.FontChanged -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), box, "TextBoxBase_FontOrColorChanged");
            return box;
        }

        /// <summary>As on Eto's own platforms, a new font keeps the text's colours; setting it on the text also lays the lines out again.</summary>
        public override Font Font
        {
            get => base.Font;
            set
            {
                base.Font = value;
                OnRange(new Range<int>(0, Control.TextLength - 1), () => Control.SelectionFont = Control.Font);
            }
        }

        /// <summary>Applies a change to a range (end inclusive) and puts the selection back.</summary>
        void OnRange(Range<int> range, Action apply)
        {
            int start = Control.SelectionStart, length = Control.SelectionLength;
            Control.Select(range.Start, range.End - range.Start + 1);
            apply();
            Control.Select(start, length);
        }

        /// <summary>
        /// These Selection properties are plain stored values in this stub, so they neither read
        /// nor change the selected text. In Eto, they return and set the formatting of the current
        /// selection.
        /// </summary>
        public bool SelectionBold { get; set; }
        public bool SelectionItalic { get; set; }
        public bool SelectionUnderline { get; set; }
        public bool SelectionStrikethrough { get; set; }
        public Font SelectionFont { get; set; }
        public Color SelectionForeground { get; set; }
        public Color SelectionBackground { get; set; }
        public FontFamily SelectionFamily { get; set; }
        public FontTypeface SelectionTypeface { get; set; }

        /// <summary>
        /// SetBold, SetItalic, SetUnderline, SetStrikethrough, SetFont, SetBackground and SetFamily
        /// do nothing in this stub; only SetForeground changes the text. In Eto, each one applies
        /// its formatting to the given range.
        /// </summary>
        public void SetBold(Range<int> range, bool bold) { }
        public void SetItalic(Range<int> range, bool italic) { }
        public void SetUnderline(Range<int> range, bool underline) { }
        public void SetStrikethrough(Range<int> range, bool strikethrough) { }
        public void SetFont(Range<int> range, Font font) { }
        public void SetForeground(Range<int> range, Color color) => OnRange(range, () => Control.SelectionColor = color.ToSD());
        public void SetBackground(Range<int> range, Color color) { }
        public void SetFamily(Range<int> range, FontFamily family) { }
        /// <summary>
        /// Load and Save do nothing in this stub: Load reads nothing from the stream and Save
        /// writes nothing to it. In Eto, they read and write the area's content in the given
        /// format.
        /// </summary>
        public void Load(System.IO.Stream stream, RichTextAreaFormat format) { }
        public void Save(System.IO.Stream stream, RichTextAreaFormat format) { }
        /// <summary>Mono's box, cleared under a selection of several lines, shows no later text, so the selection goes first.</summary>
        public void Clear()
        {
            Control.Select(0, 0);
            Control.Clear();
        }

        /// <summary>
        /// Delete and Insert leave the text unchanged in this stub. In Eto, Delete removes the
        /// range and Insert puts the text at the given position.
        /// </summary>
        public void Delete(Range<int> range) { }
        public void Insert(int position, string text) { }
        /// <summary>
        /// SupportedFormats is always empty in this stub. In Eto, it lists the formats that Load
        /// and Save accept.
        /// </summary>
        public IEnumerable<RichTextAreaFormat> SupportedFormats => Enumerable.Empty<RichTextAreaFormat>();
    }

    /// <summary>
    /// NumericStepper on NumericUpDown. The native range starts wide, so a Value set before MinValue/MaxValue
    /// is kept; Eto's own limits are applied here.
    /// </summary>
    class NumericStepperHandler : ControlHandler<swf.NumericUpDown, NumericStepper, NumericStepper.ICallback>, NumericStepper.IHandler
    {
        const double Wide = 1e12;
        double min = double.MinValue, max = double.MaxValue;

        protected override swf.NumericUpDown CreateControl()
        {
            var stepper = new swf.NumericUpDown { Minimum = (decimal)-Wide, Maximum = (decimal)Wide };
            stepper.ValueChanged += (s, e) => Callback.OnValueChanged(Widget, EventArgs.Empty);
            return stepper;
        }

        static decimal Native(double value) => (decimal)Math.Max(-Wide, Math.Min(Wide, value));

        public double Value
        {
            get => (double)Control.Value;
            set => OnUI(() => Control.Value = Native(Math.Max(min, Math.Min(max, value))));
        }

        public double MinValue
        {
            get => min;
            set => Control.Minimum = Native(min = value);
        }

        public double MaxValue
        {
            get => max;
            set => Control.Maximum = Native(max = value);
        }

        public bool ReadOnly
        {
            get => Control.ReadOnly;
            set => Control.ReadOnly = value;
        }

        public int DecimalPlaces
        {
            get => Control.DecimalPlaces;
            set => Control.DecimalPlaces = value;
        }

        public double Increment
        {
            get => (double)Control.Increment;
            set => Control.Increment = (decimal)value;
        }

        public Color TextColor
        {
            get => Control.ForeColor.ToEto();
            set => Control.ForeColor = value.ToSD();
        }

        /// <summary>
        /// MaximumDecimalPlaces, FormatString, CultureInfo, Wrap and TextAlignment are only stored
        /// in this stub; the native stepper shows its value using DecimalPlaces alone. In Eto,
        /// FormatString and CultureInfo decide how the shown number is formatted.
        /// </summary>
        public int MaximumDecimalPlaces { get; set; }
        public string FormatString { get; set; }
        public System.Globalization.CultureInfo CultureInfo { get; set; }
        public bool Wrap { get; set; }
        public TextAlignment TextAlignment { get; set; }
        protected override SizeF NaturalSize(SizeF availableSize) => new SizeF(80, Control.PreferredHeight);
    }

    /// <summary>DropDown and ComboBox: a native combo box filled from the Eto data store, kept in step with its changes.</summary>
    abstract class ListBase<TW, TCb> : ControlHandler<swf.ComboBox, TW, TCb>, ListControl.IHandler
        where TW : ListControl where TCb : ListControl.ICallback
    {
        IEnumerable<object> store;
        List<object> items = new List<object>();

        protected override swf.ComboBox CreateControl()
        {
            var combo = new swf.ComboBox();
            combo.SelectedIndexChanged += (s, e) => Callback.OnSelectedIndexChanged(Widget, EventArgs.Empty);
            return combo;
        }

        string TextOf(object item) => Widget.ItemTextBinding?.GetValue(item) ?? item?.ToString() ?? "";

        public IEnumerable<object> DataStore
        {
            get => store;
            set
            {
                if (store is INotifyCollectionChanged old) old.CollectionChanged -= Changed;
                store = value;
                if (store is INotifyCollectionChanged now) now.CollectionChanged += Changed;
                OnUI(() => Changed(null, null));
            }
        }

        void Changed(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (Control.InvokeRequired) Control.BeginInvoke(new Action(() => Changed(null, null)));
            else Resize(() => Update(e));
        }

        void Update(NotifyCollectionChangedEventArgs e)
        {
            if (e?.Action == NotifyCollectionChangedAction.Add && e.NewItems.Count == 1 && e.NewStartingIndex >= 0)
            {
                items.Insert(e.NewStartingIndex, e.NewItems[0]);
                Control.Items.Insert(e.NewStartingIndex, TextOf(e.NewItems[0]));
            }
            else if (e?.Action == NotifyCollectionChangedAction.Remove && e.OldItems.Count == 1 && e.OldStartingIndex >= 0)
            {
                items.RemoveAt(e.OldStartingIndex);
                Control.Items.RemoveAt(e.OldStartingIndex);
            }
            else
            {
                items = store?.ToList() ?? new List<object>();
                Control.Items.Clear();
                Control.Items.AddRange(items.Select(TextOf).ToArray<object>());
            }
        }

        public int SelectedIndex
        {
            get => Control.SelectedIndex;
            set => OnUI(() => Control.SelectedIndex = value < Control.Items.Count ? value : -1);
        }

        public Color TextColor
        {
            get => Control.ForeColor.ToEto();
            set => Control.ForeColor = value.ToSD();
        }

        public IIndirectBinding<string> ItemTextBinding { get; set; }
        public IIndirectBinding<string> ItemKeyBinding { get; set; }

        protected override SizeF NaturalSize(SizeF availableSize)
        {
            int width = items.Count == 0 ? 60 : items.Max(i => swf.TextRenderer.MeasureText(TextOf(i), Control.Font).Width);
            return new SizeF(width + 30, Control.PreferredHeight);
        }
    }

    class DropDownHandler : ListBase<DropDown, DropDown.ICallback>, DropDown.IHandler
    {
        protected override swf.ComboBox CreateControl()
        {
            var combo = base.CreateControl();
            combo.DropDownStyle = swf.ComboBoxStyle.DropDownList;
            combo.DrawMode = swf.DrawMode.OwnerDrawFixed;
            combo.DrawItem += DrawItem;
            combo.DropDown += (s, e) => Callback.OnDropDownOpening(Widget, EventArgs.Empty);
            combo.DropDownClosed += (s, e) => Callback.OnDropDownClosed(Widget, EventArgs.Empty);
            return combo;
        }

        public bool ShowBorder { get; set; } = true;

        /// <summary>Items with an image (ImageListItem) show it before their text.</summary>
        void DrawItem(object sender, swf.DrawItemEventArgs e)
        {
            e.DrawBackground();
            var item = Widget.DataStore?.ElementAtOrDefault(e.Index);
            if (e.Index < 0 || item == null) return;
            var image = (item as IImageListItem)?.Image.ToSD();
            int x = e.Bounds.X + 2;
            if (image != null)
            {
                e.Graphics.DrawImage(image, x, e.Bounds.Y + (e.Bounds.Height - 16) / 2, 16, 16);
                x += 20;
            }
            swf.TextRenderer.DrawText(e.Graphics, Control.Items[e.Index] as string, e.Font, new sd.Rectangle(x, e.Bounds.Y, e.Bounds.Right - x, e.Bounds.Height),
                e.ForeColor, swf.TextFormatFlags.VerticalCenter | swf.TextFormatFlags.NoPrefix);
        }
    }

    class ComboBoxHandler : ListBase<ComboBox, ComboBox.ICallback>, ComboBox.IHandler
    {
        protected override swf.ComboBox CreateControl()
        {
            var combo = base.CreateControl();
            combo.DropDownStyle = swf.ComboBoxStyle.DropDown;
            combo.DropDown += (s, e) => Callback.OnDropDownOpening(Widget, EventArgs.Empty);
            combo.DropDownClosed += (s, e) => Callback.OnDropDownClosed(Widget, EventArgs.Empty);
            combo.TextChanged += (s, e) => Callback.OnTextChanged(Widget, EventArgs.Empty);
            return combo;
        }

        public bool ShowBorder { get; set; } = true;

        public string Text
        {
            get => Control.Text;
            set => OnUI(() => Control.Text = value);
        }

        /// <summary>
        /// ReadOnly is only stored in this stub, so the user can still type into the box. In Eto, a
        /// read-only ComboBox lets the user pick an item but not edit the text.
        /// </summary>
        public bool ReadOnly { get; set; }

        public bool AutoComplete
        {
            get => Control.AutoCompleteMode != swf.AutoCompleteMode.None;
            set
            {
                Control.AutoCompleteMode = value ? swf.AutoCompleteMode.SuggestAppend : swf.AutoCompleteMode.None;
                Control.AutoCompleteSource = swf.AutoCompleteSource.ListItems;
            }
        }

    }

    class ImageViewHandler : ControlHandler<swf.PictureBox, ImageView, Control.ICallback>, ImageView.IHandler
    {
        Image image;

        protected override swf.PictureBox CreateControl() => new swf.PictureBox { SizeMode = swf.PictureBoxSizeMode.Zoom, BackColor = sd.Color.Transparent };

        public Image Image
        {
            get => image;
            set => OnUI(() => Resize(() => Control.Image = (image = value).ToSD()));
        }

        protected override SizeF NaturalSize(SizeF availableSize) => image?.Size ?? Size.Empty;
    }
}
