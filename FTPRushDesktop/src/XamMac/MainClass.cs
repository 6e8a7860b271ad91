/*
 * Entry point: initializes the core for macOS, then runs the main form with the Eto XamMac2
 * platform.
 */
using AppKit;
using Eto.Forms;
using Eto.XamMac;
using FTPRushCore;

namespace FTPRushDesktop.XamMac
{
	static class MainClass
	{
		static void Main(string[] args)
		{
			Rush.Initialize(DeviceOS.MacOS, ProgramType.FreeMobile);
			var app = new RushApplication(Eto.Platforms.XamMac2);
			app.Run(new MainForm());
		}
	}
}
