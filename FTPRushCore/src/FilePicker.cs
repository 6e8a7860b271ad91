using System;
using System.IO;
using System.Threading.Tasks;

namespace FTPRushCore
{
	public class FilePickerEventArgs : EventArgs
	{

		/// <summary>
		/// Gets the file path.
		/// </summary>
		/// <value>The file path.</value>
		public string FilePath
		{
			get;
			set;
		}

		public FilePickerEventArgs()
		{

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="FilePickerEventArgs"/> class.
		/// </summary>
		/// <param name="filePath">File path.</param>
		public FilePickerEventArgs(string filePath)
		{
			FilePath = filePath;
		}
	}

	public class UploadParam
	{
		public string filepath;

		public Stream stream;

		public UploadParam()
		{
			// Assigning null here matches the field's default, so a new UploadParam never holds a
			// stream until a caller sets one; filepath likewise starts null.
			this.stream = null;
		}
	}

	/// <summary>
	/// ファイルピッカーインターフェース
	/// </summary>
	public interface IFilePicker
	{
		/// <summary>
		/// Each platform implements this to let the user choose a file asynchronously.
		/// </summary>
		Task<string> PickFile(string location);
	}
}
