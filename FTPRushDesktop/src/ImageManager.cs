using System.Collections.Generic;
using Eto.Drawing;
using FTPRushCore.Models;

namespace FTPRushDesktop
{
    /// <summary>
    /// The images several screens share: protocol icons (Images/Protocol/&lt;protocol&gt;.png),
    /// file icons and button and menu icons. Each is loaded once from the embedded resources.
    /// </summary>
    public static class ImageManager
    {
        private static readonly Dictionary<string, Image> _images = new Dictionary<string, Image>();

        public static Image Yes => Get("yes", 24);
        public static Image No => Get("no", 24);
        public static Image Transfer => Get("transfer", 16);
        public static Image Transfer_Disable => Get("transfer_disable", 16);
        public static Image Queue => Get("queue", 16);
        public static Image Queue_Disable => Get("queue_disable", 16);
        public static Image RefreshSamll => Get("refresh", 16);

        /// <summary>
        /// The protocol's icon at its own size.
        /// </summary>
        public static Image GetImage(ServerProtocol protocol)
        {
            return Get("Protocol." + protocol.ToString().ToLower(), 0);
        }

        public static Image GetImage(Server server)
        {
            return GetImage(server.Protocol);
        }

        /// <summary>
        /// A folder icon for folders and links to folders, a file icon for the rest.
        /// </summary>
        public static Image GetImage(RushFileInfo file)
        {
            return Get(file.Dir || file.ImageType == ImageType.DirShortCut ? "folder" : "defaultfile", 16);
        }

        /// <summary>
        /// The protocol's icon at 16 by 16, for menus.
        /// </summary>
        public static Image GetImage_Small(ServerProtocol protocol)
        {
            return Get("Protocol." + protocol.ToString().ToLower(), 16);
        }

        public static Image GetImage_Small(Server server)
        {
            return GetImage_Small(server.Protocol);
        }

        /// <summary>
        /// Size 0 keeps the bitmap's own size.
        /// </summary>
        private static Image Get(string name, int size)
        {
            var key = name + "/" + size;
            if (!_images.TryGetValue(key, out var image))
            {
                var bitmap = Bitmap.FromResource("FTPRushDesktop.Images." + name + ".png", typeof(ImageManager).Assembly);
                image = size == 0 ? (Image)bitmap : bitmap.WithSize(size, size);
                _images[key] = image;
            }
            return image;
        }
    }
}
