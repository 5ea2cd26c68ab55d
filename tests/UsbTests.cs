/*
 * The USBIO tests point USBIOInterface3Class.EndpointVariable at a host and port, so the USB layer
 * reaches a Drive or a plain TcpListener over TCP. In the listener test, the UsbOutStream connects
 * to the listener directly. Each test clears the variable in a finally block so that later tests
 * do not see the endpoint. One test moves values over a USB channel and checks its monitor
 * counters. The others check the padding of a short packet, the failure when nothing answers, and
 * a COM port that cannot be opened.
 */
using System;
using System.Net;
using System.Net.Sockets;
using USBIOCOMLib;
using Vendor.DriveServiceTool.Abstracts;
using Vendor.DriveServiceTool.Interfaces;
using Vendor.DriveServiceTool.xline;
using Xunit;

namespace xline.Tests
{
	/// <summary>J9 and J8: USB through the USBIO driver and through a COM port.</summary>
	public class UsbTests
	{
		[Fact]
		public void UsbIoChannelCreatesTheDeviceAndMovesValues()
		{
			using (Drive drive = new Drive("127.0.0.6"))
			{
				Environment.SetEnvironmentVariable(USBIOInterface3Class.EndpointVariable, drive.Address + ":" + Drive.UsbPort);
				UsbIoManager manager = new UsbIoManager();
				// The manager joins the service's project before Open(0) creates the channel at
				// child index 0.
				BService.Instance.Project.Add(manager);
				manager.Open(0);
				UsbIoChannel channel = (UsbIoChannel)manager.ChildAt(0);
				try
				{
					Assert.True(channel.Online);
					xLineDevice device = channel.CreateParaDevice(true) as xLineDevice;
					Assert.NotNull(device);
					Assert.Equal("xLine X1", device.TextId);

					ISubPara speed = device[0].Parameter(100)[4];
					speed.DirectAsDouble = -777;
					Assert.Equal(-777.0, speed.DirectAsDouble);
					ISubPara label = device[0].Parameter(102)[0];
					label.DirectAsString = "Usb";
					Assert.Equal("Usb", label.DirectAsString);

					UsbIoMonitor monitor = manager.CommunicationMonitor;
					// Each of these counters is only nonzero because the writes and reads above
					// produced traffic.
					Assert.True(monitor.InStr_ReadOrders > 0);
					Assert.True(monitor.InStr_IncommingBytes > 0);
					Assert.True(monitor.OutStr_PendingWriteBytes > 0);
					Assert.True(monitor.OutStr_WriteComplete > 0);
					// Setting Reset to true zeroes the counters at once, as the next two checks
					// show.
					monitor.Reset = true;
					Assert.Equal(0, monitor.InStr_ReadOrders);
					Assert.Equal(0, monitor.OutStr_PendingWriteBytes);

					// a negative package pause means the 4 ms default
					manager.UsbPackageGabPauseTime = 10;
					Assert.Equal(10, manager.UsbPackageGabPauseTime);
					manager.UsbPackageGabPauseTime = -1;
					Assert.Equal(4, manager.UsbPackageGabPauseTime);
				}
				finally
				{
					// The channel is taken offline even when an assertion fails, so the Drive is
					// not left with an open USB session.
					channel.Online = false;
					Environment.SetEnvironmentVariable(USBIOInterface3Class.EndpointVariable, null);
				}
			}
		}

		[Fact]
		public void ShortLastPacketIsPaddedWithZeros()
		{
			// The listener is started before the UsbOutStream is created, so the endpoint is
			// already listening when the stream connects; AcceptTcpClient waits for that
			// connection.
			TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.7"), Drive.UsbPort);
			listener.Start();
			Environment.SetEnvironmentVariable(USBIOInterface3Class.EndpointVariable, "127.0.0.7:" + Drive.UsbPort);
			UsbOutStream output = new UsbOutStream(0, new UsbIoMonitor());
			try
			{
				using (TcpClient device = listener.AcceptTcpClient())
				{
					byte[] data = new byte[70];
					for (int i = 0; i < data.Length; i++)
						data[i] = (byte)(i + 1);
					// Seventy bytes holding 1 to 70 are written, and FlushAll sends them. The
					// listener then expects 128 bytes: the 70 data bytes followed by 58 zeros,
					// since 70 + 58 = 128.
					output.Write(data, 0, data.Length);
					output.FlushAll();
					byte[] received = new byte[128];
					NetworkStream stream = device.GetStream();
					// With a 5000 ms timeout, a stream that stops sending makes Read throw instead
					// of blocking the test forever.
					stream.ReadTimeout = 5000;
					// a connection closed early ends the loop instead of spinning on empty reads
					for (int n = 0, r = 1; n < received.Length && r > 0; n += r)
						r = stream.Read(received, n, received.Length - n);
					Assert.Equal(data, new ArraySegment<byte>(received, 0, 70));
					Assert.Equal(new byte[58], new ArraySegment<byte>(received, 70, 58));
				}
			}
			finally
			{
				output.Online = false;
				listener.Stop();
				Environment.SetEnvironmentVariable(USBIOInterface3Class.EndpointVariable, null);
			}
		}

		[Fact]
		public void NoDriveReachableMeansNoUsbDrive()
		{
			Environment.SetEnvironmentVariable(USBIOInterface3Class.EndpointVariable, "127.0.0.9:" + Drive.UsbPort);
			try
			{
				Exception e = Assert.Throws<Exception>(() => new UsbIoManager());
				Assert.Equal("No xLine drive is connected over USB.", e.Message);
			}
			finally
			{
				Environment.SetEnvironmentVariable(USBIOInterface3Class.EndpointVariable, null);
			}
		}

		[Fact]
		public void ComPortThatCannotOpenFailsWithItsText()
		{
			UsbManager manager = new UsbManager("USB (/dev/ttyNONE)");
			xLineException e = Assert.Throws<xLineException>(() => manager.Open());
			Assert.Equal(UsbChannel.Errors.ChannelOpenFailed, e.Error);
			// The exception text joins a fixed prefix with the reason the port could not be
			// opened.
			Assert.Equal("Can't open USB channel: Found device doesn't support requested service", e.Message);
		}
	}
}
