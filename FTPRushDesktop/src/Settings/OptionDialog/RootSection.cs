/*
 * Has empty text and builds no page of its own (Generate returns null); its constructor only adds
 * seven sections as its children, in the order listed.
 */
using Eto.Forms;

namespace FTPRushDesktop.Settings.OptionDialog
{
    class RootSection:Section
    {
        public override string GetText()
        {
            return string.Empty;
        }

        public override Control Generate()
        {
            return null;
        }

        public RootSection()
        {
            Add(new OptionConnect());
            Add(new OptionTransfer());
            Add(new OptionFileFilter());
            Add(new OptionBookmark());
            Add(new OptionInterface());
            Add(new OptionLogging());
            Add(new OptionFTP());
        }
    }
}
