using System;
using System.Diagnostics;
using System.IO;
using Vendor.DriveServiceTool.Abstracts;
using Vendor.DriveServiceTool.xline;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace xline.Tests
{
	/// <summary>
	/// Runs the drive stand-in on a loopback address for one test, with the shipped data file or a
	/// changed copy of it, and points the host's directories at a fresh folder.
	/// </summary>
	public class Drive : IDisposable
	{
		public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
		public readonly string Address;
		public readonly string Work;
		public const int UsbPort = 2318;
		private Process process;

		public Drive(string address) : this(address, null, null) { }

		/// <summary>Starts the drive with the shipped data, where "find" is replaced by "replace".</summary>
		public Drive(string address, string find, string replace)
		{
			Address = address;
			Work = Path.Combine(Path.GetTempPath(), "xline-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(Work, "tmp"));
			BService.Instance.Directories.DirTmp = Path.Combine(Work, "tmp");
			BService.Instance.Directories.DirFirm = Work;
			BService.Instance.Directories.DirDocuments_Project = Work;
			BService.Instance.Directories.DirParameterViews = Path.Combine(Work, "views");
			BService.Instance.MessageCollection.Clear();
			string data = File.ReadAllText(Path.Combine(Dir, "drive.txt"));
			if (find != null)
				data = data.Replace(find, replace);
			File.WriteAllText(Path.Combine(Work, "drive.txt"), data);
			Start();
		}

		public void Start()
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\" {3}",
				Path.Combine(Dir, "xline-drive.exe"), Address, Path.Combine(Work, "drive.txt"), UsbPort));
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			process = Process.Start(info);
			string line = process.StandardOutput.ReadLine();
			Assert.Contains("listening", line);
		}

		public void Stop()
		{
			if (!process.HasExited)
				process.Kill();
			process.WaitForExit();
		}

		/// <summary>Starts the drive again with its data changed.</summary>
		public void Restart(string find, string replace)
		{
			Stop();
			string file = Path.Combine(Work, "drive.txt");
			File.WriteAllText(file, File.ReadAllText(file).Replace(find, replace));
			Start();
		}

		/// <summary>A manager with an open channel to this drive.</summary>
		public UdpChannel Open()
		{
			UdpManager manager = new UdpManager();
			BService.Instance.Project.Add(manager);
			manager.Open(Address);
			return (UdpChannel)manager.ChildAt(0);
		}

		/// <summary>The device created through a new channel.</summary>
		public xLineDevice Device()
		{
			xLineDevice device = Open().CreateParaDevice(true) as xLineDevice;
			Assert.NotNull(device);
			return device;
		}

		public void Dispose()
		{
			Stop();
			BService.Instance.Project.Clear();
			Directory.Delete(Work, true);
		}
	}
}
