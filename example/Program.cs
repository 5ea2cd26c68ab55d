/*
 * Picks a communication manager from the first argument: "tcp", "usbio", or anything else for USB.
 * It adds the manager to the host project and opens it with the second argument. It then takes the
 * manager's first child as the channel, has the channel create a parameter device, and prints the
 * device, its parameter sets and every sub value of each parameter in set 0. Exit code 2 means a
 * wrong argument count, 1 means an exception, and 0 means success.
 */
using System;
using System.IO;
using Vendor.DriveServiceTool.Abstracts;
using Vendor.DriveServiceTool.Interfaces;
using Vendor.DriveServiceTool.xline;

namespace XlineExample
{
	/// <summary>
	/// Starts the xLine module as the host does: a communication manager for the transport named on
	/// the command line, its channel, the drive's parameter device, then prints the device and the
	/// values of every native parameter.
	///   xline-example tcp ADDRESS | usbio INDEX | usb "USB (PORT)"
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage: xline-example tcp ADDRESS | usbio INDEX | usb \"USB (PORT)\"");
				return 2;
			}
			// All host directories point into one working folder under the system temp path, set
			// before any manager exists; its tmp subfolder is created first.
			string work = Path.Combine(Path.GetTempPath(), "xline-example");
			Directory.CreateDirectory(Path.Combine(work, "tmp"));
			BService.Instance.Directories.DirTmp = Path.Combine(work, "tmp");
			BService.Instance.Directories.DirFirm = work;
			BService.Instance.Directories.DirDocuments_Project = work;
			BService.Instance.Directories.DirParameterViews = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "views");
			try
			{
				AComManager manager;
				if (args[0] == "tcp")
				{
					manager = new UdpManager();
					BService.Instance.Project.Add(manager);
					manager.Open(args[1]);
				}
				else if (args[0] == "usbio")
				{
					manager = new UsbIoManager();
					BService.Instance.Project.Add(manager);
					// uint.Parse throws on text that is not a number or does not fit in 32 bits;
					// the catch below turns that into exit code 1.
					manager.Open(uint.Parse(args[1]));
				}
				else
				{
					// Reached for "usb" and for any other unknown first argument; the second
					// argument goes to the constructor, and Open takes none.
					manager = new UsbManager(args[1]);
					BService.Instance.Project.Add(manager);
					manager.Open();
				}
				// The cast throws, and so exits with 1, when the first child is not an
				// xLineChannel.
				xLineChannel channel = (xLineChannel)manager.ChildAt(0);
				xLineDevice device = channel.CreateParaDevice(true) as xLineDevice;
				if (device == null)
					throw new Exception("No device created");
				Console.WriteLine("Device: {0} ({1}), vendor {2}, state: {3}", device.TextId, device.SwVersionString, device.DeviceVendor, device.DeviceState);
				foreach (IParaSet set in device.ParaSets)
					Console.WriteLine("Parameter set: {0} ({1} parameters)", set.TextId, set.Parameters.Length);
				foreach (IPara para in device[0].Parameters)
				{
					string[] values = new string[para.ChildCount];
					for (int i = 0; i < values.Length; i++)
						values[i] = ((ISubPara)para.Childs[i]).AsString;
					// {0,5} right-aligns the id in five characters, so id 12 prints as "   12".
					Console.WriteLine("{0,5} {1}: {2}", para.Id, para.TextId, string.Join(", ", values));
				}
				return 0;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Error: " + e.Message);
				// Besides the exception text, prints the host's collected messages of the Error
				// kind.
				foreach (Message m in BService.Instance.MessageCollection.Messages)
					if (m.Kind == MessageKinds.Error)
						Console.Error.WriteLine(m);
				return 1;
			}
		}
	}
}
