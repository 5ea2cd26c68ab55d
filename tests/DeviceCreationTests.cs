/*
 * Checks how a channel builds an xLineDevice from the description a drive returns, and how that
 * description is cached in a file. Each test runs a drive process on its own loopback address
 * through the Drive helper. The helper also points the temporary directory at a new empty folder,
 * so no cache file exists at the start. The first test walks the parameter tree and the sub
 * parameter types, ranges and display settings. The second edits the cache to prove the next
 * device is built from it, and the third breaks the drive's data and expects no device.
 */
using System.IO;
using Vendor.DriveServiceTool.Abstracts;
using Vendor.DriveServiceTool.Interfaces;
using Vendor.DriveServiceTool.xline;
using Xunit;

namespace xline.Tests
{
	/// <summary>J4 and J5: the device built from the drive's description, and the parameter cache.</summary>
	public class DeviceCreationTests
	{
		[Fact]
		public void DeviceIsBuiltFromTheDrivesDescription()
		{
			using (Drive drive = new Drive("127.0.0.4"))
			{
				xLineDevice device = drive.Device();
				Assert.Equal("xLine X1", device.TextId);
				Assert.Equal(20017u, device.DeviceType);
				Assert.Equal("V1.2.3", device.SwVersionString);
				// The number packs the version text V1.2.3 as 1·10000 + 2·100 + 3 = 10203.
				Assert.Equal(10203.0, device.SwVersion);
				Assert.Equal(new string[] { "Device", "IO", "Motor", "Encoder", "MotionProfile", "ComCANopen", "ComSercos",
					"ComProfibusDP", "Scope", "Program", "SysCalib", "SaveJit", "Control" }, device.SaveGroupText());

				// Child 0 of the device is the parameter list and its groups are its children;
				// parameter 100 hangs below the group at child 1, not below the list itself.
				ADmObject list = (ADmObject)device[0];
				Assert.Equal("Parameter list", list.TextId);
				Assert.Equal("Motion", list.Child(1).TextId);
				IPara motor = device[0].Parameter(100);
				Assert.Same(list.Child(1), motor.Parent);

				// levels, save groups, process flag and memory type
				xLinePara errorMask = (xLinePara)device[0].Parameter(105);
				Assert.Equal((uint)UserLevels.LocalAdmin, errorMask.ReadLevel);
				// SaveGroups is a flag array, so each group is checked by casting its
				// xLineDevice.SaveGroups member to an index.
				Assert.True(motor.SaveGroups[(int)xLineDevice.SaveGroups.Motor]);
				Assert.False(motor.SaveGroups[(int)xLineDevice.SaveGroups.Device]);
				Assert.False(motor.IsProcessSuitable);
				Assert.True(device[0].Parameter(101).IsProcessSuitable);
				Assert.Equal(APara.MemoryTypes.Eeprom, ((APara)motor).MemType);
				Assert.Equal(APara.MemoryTypes.SubOpt, ((APara)device[0].Parameter(102)).MemType);
				Assert.Equal(APara.MemoryTypes.Volatile, ((APara)device[0].Parameter(104)).MemType);

				// sub parameters: type, range and display
				Assert.IsType<BSubParaUInt8>(motor[0]);
				// With index 0 above, parameter 100's eight sub parameters cover each integer
				// width, float and bool, in this index order.
				Assert.IsType<BSubParaUInt16>(motor[1]);
				Assert.IsType<BSubParaUInt32>(motor[2]);
				Assert.IsType<BSubParaInt8>(motor[3]);
				Assert.IsType<BSubParaInt16>(motor[4]);
				Assert.IsType<BSubParaInt32>(motor[5]);
				Assert.IsType<BSubParaFloat>(motor[6]);
				Assert.IsType<BSubParaBool>(motor[7]);
				Assert.Equal(1.0, ((ASubPara)motor[7]).DefaultAsDouble);
				Assert.IsType<BSubParaString>(device[0].Parameter(102)[0]);
				Assert.IsType<BSubParaString>(device[0].Parameter(103)[0]);
				Assert.Equal(-1000.0, motor[4].Min);
				Assert.Equal(1000.0, motor[4].Max);
				Assert.Equal("rpm", motor[1].Unit);
				Assert.Equal(8, ((ASubPara)device[0].Parameter(102)[0]).MaxStringLength);
				Assert.Equal(ShowTypes.binary, ((ASubPara)device[0].Parameter(104)[0]).ShowType);
				Assert.Equal(ShowTypes.hex, ((ASubPara)errorMask[0]).ShowType);
				Assert.Equal(ShowTypes.none, ((ASubPara)motor[0]).ShowType);

				// a non-complex parameter's one description stands for every index
				IPara positions = device[0].Parameter(101);
				// Parameter 101 has four indices built from one description: each gets its
				// position as Id and shares the text and range, while its value still comes from
				// the drive.
				Assert.Equal(4, positions.ChildCount);
				for (uint i = 0; i < 4; i++)
				{
					Assert.Equal(i, positions[i].Id);
					Assert.Equal("Position", positions[i].TextId);
					Assert.Equal(1000000.0, positions[i].Max);
				}
				Assert.Equal(-40.0, positions[3].AsDouble);
			}
		}

		[Fact]
		public void CacheIsWrittenOnceAndUsedNextTime()
		{
			using (Drive drive = new Drive("127.0.0.4"))
			{
				// The cache name joins the device type and the version text asserted in the first
				// test.
				string cache = Path.Combine(BService.Instance.Directories.DirTmp, "20017_V1.2.3.PACF");
				drive.Device();
				Assert.True(File.Exists(cache));

				// only the cache holds this name: the next device must come from it
				File.WriteAllText(cache, File.ReadAllText(cache).Replace("<Name>MP_Comment</Name>", "<Name>MP_CachedComment</Name>"));
				// The drive still reports MP_Comment, so the changed name can only come from the
				// cache; the asserts after it check that values and defaults still come through.
				xLineDevice device = drive.Device();
				Assert.Equal("MP_CachedComment", device[0].Parameter(103).TextId);
				Assert.Equal("first profile", device[0].Parameter(103)[0].DirectAsString);
				Assert.Equal(1.0, ((ASubPara)device[0].Parameter(100)[7]).DefaultAsDouble);

				((xLineChannel)device.Parent).ResetParameterCache(device);
				// Resetting the cache through the channel deletes the file.
				Assert.False(File.Exists(cache));
			}
		}

		[Fact]
		public void FailingScanLeavesNoDevice()
		{
			// The drive's data is edited so the description scan fails; CreateParaDevice then
			// returns null and adds no child to the channel.
			using (Drive drive = new Drive("127.0.0.4", "P|1601|", "P|1701|"))
			{
				UdpChannel channel = drive.Open();
				Assert.Null(channel.CreateParaDevice(true));
				Assert.Equal(0, channel.ChildCount);
			}
		}
	}
}
