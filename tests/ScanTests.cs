/*
 * Tests UdpManager's network scan against drive processes on loopback addresses. A range scan
 * creates one channel and device per answering drive and skips addresses that already hold a
 * channel, and an interface scan finds the same drives. AbortScan stops a running scan with an
 * exception, and an offline manager refuses PingOpen.
 */
using System;
using System.Net;
using System.Threading;
using Vendor.DriveServiceTool.Abstracts;
using Vendor.DriveServiceTool.Interfaces;
using Vendor.DriveServiceTool.xline;
using Xunit;

namespace xline.Tests
{
	/// <summary>J3: the network scan, on loopback addresses only.</summary>
	public class ScanTests
	{
		[Fact]
		public void ScanOpensAChannelAndDeviceForEveryDrive()
		{
			using (Drive first = new Drive("127.0.0.10"))
			using (Drive second = new Drive("127.0.0.11"))
			{
				UdpManager manager = new UdpManager();
				manager.Scan(IPAddress.Parse("127.0.0.10"), IPAddress.Parse("127.0.0.12"));
				Assert.Equal(2, manager.ChildCount);
				foreach (IDmObject channel in manager.Childs)
				{
					Assert.IsType<UdpChannel>(channel);
					Assert.Equal(1, channel.ChildCount);
					Assert.IsType<xLineDevice>(channel.Childs[0]);
				}
				Assert.NotNull(manager["127.0.0.10"]);
				Assert.NotNull(manager["127.0.0.11"]);

				// a second scan skips the addresses that have a channel
				manager.Scan(IPAddress.Parse("127.0.0.10"), IPAddress.Parse("127.0.0.12"));
				Assert.Equal(2, manager.ChildCount);

				// the same over the loopback interface
				UdpManager local = new UdpManager();
				local.Scan("127.0.0.1", 255);
				Assert.NotNull(local["127.0.0.10"]);
				Assert.NotNull(local["127.0.0.11"]);
				Assert.Null(local["127.0.0.1"]);
			}
		}

		[Fact]
		public void AbortScanStopsAScan()
		{
			UdpManager manager = new UdpManager();
			BService.Instance.MessageCollection.Clear();
			// a scan clears the abort flag when it starts: abort once it has started
			Thread abort = new Thread(delegate()
			{
				// Polls the shared message collection until the scan has logged its start, then
				// waits a little longer before aborting.
				while (!Array.Exists(BService.Instance.MessageCollection.Messages, m => m.Text.StartsWith("Searching devices")))
					Thread.Sleep(10);
				Thread.Sleep(100);
				manager.AbortScan();
			});
			abort.Start();
			// An aborted scan ends with a plain Exception whose message is Scan aborted.
			Exception e = Assert.Throws<Exception>(() => manager.Scan(IPAddress.Parse("127.0.0.20"), IPAddress.Parse("127.0.0.200")));
			Assert.Equal("Scan aborted", e.Message);
			abort.Join();
		}

		[Fact]
		public void OfflineManagerRefusesPingOpen()
		{
			// The false argument builds an offline manager, whose PingOpen throws.
			Exception e = Assert.Throws<Exception>(() => new UdpManager(false).PingOpen("127.0.0.10"));
			Assert.Equal("Requested operation only online available", e.Message);
		}
	}
}
