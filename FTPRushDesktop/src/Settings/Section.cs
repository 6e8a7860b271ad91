/*
 * Models a tree of settings pages. Each Section is itself a list of child sections and supplies a
 * caption, an icon and a generated control. SectionTreeItem mirrors that tree as items for an Eto
 * tree grid, recursively wrapping every child and calling Generate once per section so each node
 * holds its own panel. Save cascades from a section down through all of its children.
 */
using System.Collections.Generic;
using Eto.Forms;
using Eto.Drawing;

namespace FTPRushDesktop.Settings
{
    abstract class Section : List<Section>
    {
        public abstract string GetText();

        public abstract Control Generate();

        /// <summary>
        /// The default walks the children depth-first; an override that saves its own values should
        /// call base to keep the children saved.
        /// </summary>
        public virtual void Save()
        {
            foreach (var item in this)
            {
                item.Save();
            }
        }

        public virtual void SetText(string text)
        { }

        public virtual bool Check()
        {
            return true;
        }

        public virtual Image GetImage()
        {
            // Default 16x16 icon loaded from an embedded resource.
            return Bitmap.FromResource("FTPRushDesktop.Images.defaultfile.png").WithSize(16,16);
        }
    }

    class SectionTreeItem : List<SectionTreeItem>, ITreeGridItem<SectionTreeItem>
    {
        private Section _section;
        private Image _image;

        /// <summary>
        /// Not stored here: reads and writes go through the section, and the base SetText does
        /// nothing unless a section overrides it.
        /// </summary>
        public string Text {
            get { return _section.GetText(); }
            set { _section.SetText(value); }
        }

        public Section Section => _section;

        public Image Image { get => _image; set => _image = value; }
        public bool Expanded { set; get; }
        public bool Expandable {
            get
            {
                return this.Count > 0;
            }
        }
        public ITreeGridItem Parent { set; get; }

        public Control Panel { get; set; }

        public SectionTreeItem(Section section)
        {
            _section = section;
            _image = section.GetImage();
            // The panel is generated eagerly, once, when the tree item is built.
            Panel = _section.Generate();
            Expanded = true;
            foreach (var item in _section)
            {
                var subItem = new SectionTreeItem(item);
                subItem.Parent = this;
                Add(subItem);
            }
        }
    }
}
