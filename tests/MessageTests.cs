/*
 * Tests two drive message sources and the channel's device change detection. xlineDeviceMessages
 * takes UDP datagrams sent to local port 1317 and, on each LookUp, adds them to the shared message
 * collection with a kind taken from the text before #. xlineDeviceMessagesViaParameter reads the
 * same format from a mailbox written through the channel. The last test toggles the channel
 * offline and online to see when DeviceChanged fires.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Vendor.DriveServiceTool.Abstracts;
using Vendor.DriveServiceTool.Interfaces;
using Vendor.DriveServiceTool.xline;
using Xunit;

namespace xline.Tests
{
	/// <summary>J16 and J17: drive messages, and device change detection.</summary>
	public class MessageTests
	{
		/// <summary>
		/// Joins every non-Log message as Kind:Text; so the order and kinds can be compared as one
		/// string.
		/// </summary>
		static string Kinds()
		{
			string s = "";
			foreach (Message m in BService.Instance.MessageCollection.Messages)
				if (m.Kind != MessageKinds.Log)
					s += m.Kind + ":" + m.Text + ";";
			return s;
		}

		[Fact]
		public void UdpMessagesAreCollectedOnceWithTheirKind()
		{
			BService.Instance.MessageCollection.Clear();
			xlineDeviceMessages messages = new xlineDeviceMessages();
			Assert.True(messages.Connect());
			using (UdpClient drive = new UdpClient())
			{
				// The prefix before # picks the kind and is stripped; FatalError also maps to
				// Error, and text without a prefix becomes Information.
				foreach (string text in new string[] { "Info#ready", "Warning#hot", "Error#overcurrent", "FatalError#broken", "plain" })
				{
					byte[] data = Encoding.ASCII.GetBytes(text);
					drive.Send(data, data.Length, "127.0.0.1", 1317);
					Thread.Sleep(50);
				}
			}
			// The pause lets the last datagrams arrive before LookUp copies them into the
			// collection.
			Thread.Sleep(200);
			messages.LookUp();
			Assert.Equal("Information:ready;Warning:hot;Error:overcurrent;Error:broken;Information:plain;", Kinds());
			// A second LookUp adds nothing, so each datagram is collected once.
			messages.LookUp();
			Assert.Equal(5, BService.Instance.MessageCollection.Messages.Length);

			// messages that arrive while LookUp logs are neither lost nor in its way
			BService.Instance.MessageCollection.Clear();
			// 200 datagrams are sent while LookUp runs in a loop; all of them must end up as
			// Information messages.
			Thread sender = new Thread(delegate()
			{
				using (UdpClient drive = new UdpClient())
					for (int i = 0; i < 200; i++)
					{
						byte[] data = Encoding.ASCII.GetBytes("Info#" + i);
						drive.Send(data, data.Length, "127.0.0.1", 1317);
						if (i % 5 == 0)
							Thread.Sleep(1);
					}
			});
			sender.Start();
			while (sender.IsAlive)
				messages.LookUp();
			Thread.Sleep(200);
			messages.LookUp();
			Assert.Equal(200, Array.FindAll(BService.Instance.MessageCollection.Messages, m => m.Kind == MessageKinds.Information).Length);
		}

		static void Post(xLineChannel channel, string text)
		{
			// The text is copied into a zero-filled 65-byte buffer and written through the
			// channel's WriteParaStream.
			byte[] data = new byte[65];
			Encoding.ASCII.GetBytes(text, 0, text.Length, data, 0);
			channel.WriteParaStream(-1, 23, 0, data);
		}

		[Fact]
		public void MailboxIsReadThroughTheChannelAndThroughTheDevice()
		{
			using (Drive drive = new Drive("127.0.0.12"))
			{
				UdpChannel channel = drive.Open();
				xlineDeviceMessagesViaParameter messages = new xlineDeviceMessagesViaParameter();
				BService.Instance.MessageCollection.Clear();
				Post(channel, "Warning#hot");
				Post(channel, "plain");
				messages.LookUp();
				// The drive's own Drive ready message is read along with the two posted ones.
				Assert.Equal("Information:Drive ready;Warning:hot;Information:plain;", Kinds());

				// With a device on the channel LookUp still finds the new entries, and repeating
				// it adds no duplicates.
				channel.CreateParaDevice(true);
				Post(channel, "Info#one");
				Post(channel, "Error#two");
				Post(channel, "FatalError#three");
				BService.Instance.MessageCollection.Clear();
				messages.LookUp();
				Assert.Equal("Information:one;Error:two;Error:three;", Kinds());
				messages.LookUp();
				Assert.Equal("Information:one;Error:two;Error:three;", Kinds());
			}
		}

		[Fact]
		public void DeviceChangeIsDetectedWhenTheChannelComesBackOnline()
		{
			using (Drive drive = new Drive("127.0.0.13"))
			{
				UdpChannel channel = drive.Open();
				xLineDevice device = (xLineDevice)channel.CreateParaDevice(true);
				List<IParaDevice> changed = new List<IParaDevice>();
				channel.DeviceChanged += delegate(ICom sender, IParaDevice d) { changed.Add(d); };

				// Toggling Online alone does not fire DeviceChanged; after a restart with changed
				// data it fires once, passing the existing device object.
				channel.Online = false;
				channel.Online = true;
				Assert.Empty(changed);

				channel.Online = false;
				drive.Restart("|0|0|20017", "|0|0|20018");
				channel.Online = true;
				Assert.Single(changed);
				Assert.Same(device, changed[0]);
			}
		}
	}
}
