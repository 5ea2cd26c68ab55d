/*
 * Each test creates a Drive for its own loopback address and opens a UdpChannel, either through
 * that Drive or through a UdpManager. It then checks the channel's state or the error raised. The
 * cases are an opened channel's properties, a manager constructed offline, an address where no
 * drive answers, and a channel switched offline.
 */
using System;
using Vendor.DriveServiceTool.xline;
using Xunit;

namespace xline.Tests
{
	/// <summary>J2: the TCP/IP channel.</summary>
	public class TcpChannelTests
	{
		[Fact]
		public void OpenGivesAnOnlineChannelNamedAfterTheDrive()
		{
			using (Drive drive = new Drive("127.0.0.3"))
			{
				UdpChannel channel = drive.Open();
				Assert.True(channel.Online);
				Assert.Equal("127.0.0.3", channel.TextId);
				Assert.Equal("xLine X1", channel.DeviceInfo);
			}
		}

		[Fact]
		public void OfflineManagerRefusesToOpen()
		{
			UdpManager manager = new UdpManager(false);
			Exception e = Assert.Throws<Exception>(() => manager.Open("127.0.0.3"));
			Assert.Equal("Requested operation only online available", e.Message);
			// The refused Open adds no channel to the manager, so its child count stays at zero.
			Assert.Equal(0, manager.ChildCount);
		}

		[Fact]
		public void NoDriveListeningFailsGoingOnline()
		{
			xLineException e = Assert.Throws<xLineException>(() => new UdpManager().Open("127.0.0.9"));
			Assert.Equal(UdpChannel.Errors.GoingOnlineFailed, e.Error);
			Assert.Equal("Setting up the device failed", e.Message);
		}

		[Fact]
		public void ClosedChannelRefusesRequests()
		{
			using (Drive drive = new Drive("127.0.0.3"))
			{
				UdpChannel channel = drive.Open();
				// Setting Online to false on an open channel is enough for the next request to
				// fail with IsOffline rather than a drive error.
				channel.Online = false;
				byte[] data = null;
				xLineException e = Assert.Throws<xLineException>(() => channel.ReadParaStream(-1, 1, 0, 1, ref data));
				Assert.Equal(UdpChannel.Errors.IsOffline, e.Error);
			}
		}
	}
}
