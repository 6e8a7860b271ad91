/*
 * Provides the macOS versions of the IFileHelper operations. These cover folder paths built from
 * the home directory, directory bookmarks kept in user defaults, opening URLs, and sleep or
 * shutdown requests sent to Finder through AppleScript. SaveDirBookMarks turns each NSUrl into
 * security-scoped bookmark data, archives the array and stores it under "dir_bookmark_data".
 * LoadDirBookMarks reads that key back and resolves each entry to a file URL. ConvertBookMark then
 * turns such a URL into its path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using FTPRushCore;
using Foundation;
using AppKit;
using CoreGraphics;
using CoreFoundation;
using ObjCRuntime;

namespace FTPRushDesktop.XamMac
{
	public class FileHelper : IFileHelper
	{
		public string GetSettingFolder()
		{
			// With a home folder of /Users/a this yields /Users/a/.config/FTPRush/, trailing slash
			// included.
			return System.Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/.config/FTPRush/";
		}

		public string GetDefaultStartFolder()
		{
			return System.Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/Downloads/";
		}

		public string GetRootFolder()
		{
			return "/";
		}

		public void OpenLocalVideo(string file)
		{
		}

		public void OpenVideo(string url)
		{
		}

		public void OpenLocalAudio(string file)
		{
		}

		public void OpenAudio(string url)
		{
		}

		public void SaveDirBookMarks(List<object> bookMarks)
		{
			var arrayForArchiving = new NSMutableArray();
            foreach (var bookmark in bookMarks)
			{
				var url = bookmark as NSUrl;
				NSError error;
				// WithSecurityScope makes the bookmark carry the sandbox access grant, so the
				// folder can be reopened in later launches; on failure the data is null and the
				// reason is in error.
				var data = url.CreateBookmarkData(NSUrlBookmarkCreationOptions.WithSecurityScope, null, null, out error);
				if (data == null)
				{
					Rush.Log(LogFrom.App, LogLevel.Error, error.ToString());
					// Entries that fail are dropped, so the stored array can be shorter than the
					// input list.
					continue;
				}
				arrayForArchiving.Add(data);
			}

			NSData arrayWithBookmarks = NSKeyedArchiver.ArchivedDataWithRootObject(arrayForArchiving);

			// The archived array replaces whatever was stored under this key before, and
			// Synchronize writes the defaults out.
			NSUserDefaults.StandardUserDefaults["dir_bookmark_data"] = arrayWithBookmarks;
			NSUserDefaults.StandardUserDefaults.Synchronize();
		}

		public List<object> LoadDirBookMarks(bool init = false)
		{
			var ret = new List<object>();
			// Any exception while reading or resolving is logged, and the URLs resolved up to that
			// point are still returned.
			try
			{
			NSData arrayFromDefaults = NSUserDefaults.StandardUserDefaults.DataForKey("dir_bookmark_data");
			var array = NSKeyedUnarchiver.UnarchiveObject(arrayFromDefaults);
			var bookmarksArray = array as NSMutableArray;
			if (bookmarksArray != null)
			{
				for (nuint i = 0; i < bookmarksArray.Count; i++)
				{
					var bookmark = bookmarksArray.GetItem<NSData>(i);
					if (bookmark == null)
					{
						continue;
					}

					bool isStale;
					NSError error;
					var url = NSUrl.FromBookmarkData(bookmark, NSUrlBookmarkResolutionOptions.WithSecurityScope, null, out isStale, out error);
					// Only entries that resolve to a file URL are kept; others are skipped
					// silently.
					if (url != null && url.IsFileUrl)
					{
						if (init)
						{
							// With init set, security-scoped access is started so the sandboxed
							// app can actually read the folder behind the URL.
							url.StartAccessingSecurityScopedResource();
						}
						ret.Add(url);
					}
				}
			}
			}
			catch (Exception ex)
			{
				Rush.Log(LogFrom.App, LogLevel.Error, ex.Message);
			}

			return ret;
		}

		public string ConvertBookMark(object obj)
		{
			var url = obj as NSUrl;
			// A null or non-NSUrl argument gives an empty string rather than throwing.
			return url == null ? string.Empty : url.Path;
		}

		public bool RenameFile(string oldname, string newname)
		{
			return true;
		}

		public void ShareFile(string filename)
		{
			throw new NotSupportedException();
		}

		public void OpenFile(string filename)
		{
		}

		public string GetBaseUrl()
		{
			// Points at the help page shipped in the app bundle's resources folder.
			return "file://" + NSBundle.MainBundle.ResourcePath + "/help/help.html";
		}

		public bool CheckVLCPlayerInstall()
		{
			return false;
		}

		public void OpenVLCPlayer(string url)
		{
		}

		public void DeleteFile(string filename, bool permanent=false)
		{
		}

		public void DeleteDirectory(string dirname, bool permanent = false)
		{
		}

		public async Task<List<string>> PickImageAsync()
		{
			return new List<string>();
		}

		public async Task<List<string>> PickFileAsync()
		{
			return new List<string>();
		}

		public void OpenUrl(string url) 
		{
			Process.Start(url);
		}

		public void CloseUrl() { }

		public List<string> GetSharedDirs(string hostname)
		{
			throw new NotSupportedException();
		}

		public void Suspend()
		{
			var source = new NSString("tell application \"Finder\" to sleep");
			var script = new NSAppleScript(source);
			// A null result means the script failed, and the reason is in error.
			var output = script.ExecuteAndReturnError(out var error);
			if (output == null)
			{
				Rush.Log(LogFrom.App, LogLevel.Error, error?.ToString());
			}
		}

		public void Shutdown()
		{
			var source = new NSString("tell application \"Finder\" to shut down");
			var script = new NSAppleScript(source);
			var output = script.ExecuteAndReturnError(out var error);
			if (output == null)
			{
				Rush.Log(LogFrom.App, LogLevel.Error, error?.ToString());
			}
		}
	}
}
