/*
 * Exercises the device-level features of an xLineDevice against a drive process at 127.0.0.14.
 * These cover state and error reporting, the alias name, user levels and passwords, command
 * parameters, unit conversion, save groups and translation. Each test builds its device through
 * the Drive helper; where a case needs other drive data, the helper's find-and-replace or Restart
 * edits the data file before the device is created. Commands are checked by reading the written
 * parameter back, and the alias through a second device on a new channel.
 */
using System;
using System.Collections.Generic;
using Vendor.DriveServiceTool.Abstracts;
using Vendor.DriveServiceTool.Interfaces;
using Vendor.DriveServiceTool.xline;
using Xunit;

namespace xline.Tests
{
	/// <summary>J10-J14: the device functions of xLineDevice.</summary>
	public class DeviceFunctionTests
	{
		[Fact]
		public void StateAndErrorsComeFromTheDrive()
		{
			using (Drive drive = new Drive("127.0.0.14"))
			{
				xLineDevice device = drive.Device();
				// The state text carries a prefix from the resources; in the next test a state
				// without resource text is shown bare.
				Assert.Equal("Drive state: Switch on disabled", device.DeviceState);
				Assert.Contains("ReadyToSwitchOn", device.DeviceStates);
				Assert.False(device.ErrorState);
				Assert.False(device.DeviceActive);
				Assert.True(device.ControlMenuAllowed);
				Assert.Equal("Example Drives", device.DeviceVendor);

				// Error fields are checked one by one; in the second history entry Source is an
				// empty string, not null.
				IDeviceError error = device.ActualError;
				Assert.Equal(1u, error.Id);
				Assert.Equal(2u, error.SubId);
				Assert.Equal(123456u, error.TimeStamp);
				Assert.Equal("Overcurrent", error.Description);
				Assert.Equal("Check the motor cable", error.Remedy);
				Assert.Equal("Phase U, 7", error.Info);
				Assert.Equal("current.c, line 42", error.Source);
				IDeviceError[] history = device.ErrorHistory;
				Assert.Equal(2, history.Length);
				Assert.Equal(2u, history[1].Id);
				Assert.Equal("Check the supply", history[1].Remedy);
				Assert.Equal("3", history[1].Info);
				Assert.Equal("", history[1].Source);

				Assert.Equal("Axis 1", device.AliasName);
				// The alias is written to the drive: a device built over a new channel reads it
				// back.
				device.AliasName = "Axis 2";
				Assert.Equal("Axis 2", drive.Device().AliasName);
			}
		}

		[Fact]
		public void FaultActiveStateAndAStateWithoutResourceText()
		{
			// The data file is edited before the start and twice by Restart, so the device reports
			// an error state, an active state and the state text Homing, which has no resource
			// text and appears without the prefix.
			using (Drive drive = new Drive("127.0.0.14", "|0|1|64\n", "|0|1|264\n"))
			{
				drive.Restart("State||0|9|0|1|2", "State||0|9|0|1|5");
				drive.Restart("|Switch on disabled", "|Homing");
				xLineDevice device = drive.Device();
				Assert.True(device.ErrorState);
				Assert.True(device.DeviceActive);
				Assert.False(device.ControlMenuAllowed);
				Assert.Equal("Homing", device.DeviceState);

				// Clearing the error state writes 1 to parameter 153 and leaves change detection
				// on.
				device.ErrorState = false;
				Assert.Equal(1.0, device[0].Parameter(153)[0].DirectAsDouble);
				Assert.True(((ICom)device.Parent).ParameterChangesDetectionEnabled);
			}
		}

		[Fact]
		public void LevelsFollowThePasswordsAndTheCheckedLevels()
		{
			using (Drive drive = new Drive("127.0.0.14"))
			{
				xLineDevice device = drive.Device();
				// Without a login the highest free level is Fitter; Observer accepts any password
				// and NoOne rejects even the empty one.
				Assert.Equal(UserLevels.Fitter, device.GetHighestFreeLevel());
				Assert.True(device.IsLevelProtected(UserLevels.LocalAdmin));
				Assert.False(device.IsLevelProtected(UserLevels.Fitter));
				Assert.True(device.CheckLevelPassword(UserLevels.Observer, "any"));
				Assert.True(device.CheckLevelPassword(UserLevels.GlobalAdmin, "global"));
				Assert.False(device.CheckLevelPassword(UserLevels.LocalAdmin, "global"));
				Assert.False(device.CheckLevelPassword(UserLevels.NoOne, ""));

				// A correct login raises the free level, and a failed login at a higher level
				// keeps what was already gained.
				Assert.True(device.LoginLevel(UserLevels.LocalAdmin, "admin"));
				Assert.Equal(UserLevels.LocalAdmin, device.GetHighestFreeLevel());
				Assert.False(device.LoginLevel(UserLevels.Internal, "admin"));
				Assert.Equal(UserLevels.LocalAdmin, device.GetHighestFreeLevel());

				// Each protected function has its own password and device level; the unprotected
				// parameter set accepts the empty password.
				Assert.True(device.IsControlMenuProtected());
				Assert.True(device.CheckControlMenuPassword("menu"));
				Assert.Equal(3u, device.ControlMenuPasswordLevel);
				Assert.False(device.IsParaSetProtected());
				Assert.True(device.CheckParaSetPassword(""));
				Assert.False(device.IsOnlineLoaderProtected());
				Assert.False(device.CheckOnlineLoaderPassword("x"));
				Assert.Equal(2u, device.OnlineLoaderPasswordLevel);

				// Host levels map to device numbers, and a number with no matching level, here 9,
				// harmonizes to NoOne.
				Assert.Equal(3u, device.ConvertToDeviceLevel(UserLevels.GlobalAdmin));
				Assert.Equal((uint)UserLevels.NoOne, device.HarmonizeLevel(9));
			}
			// With changed data the drive leaves Internal as the highest free level without any
			// login.
			using (Drive drive = new Drive("127.0.0.14", "|0|0|intern", "|0|0|"))
				Assert.Equal(UserLevels.Internal, drive.Device().GetHighestFreeLevel());
		}

		[Fact]
		public void CommandsWriteToTheDrive()
		{
			using (Drive drive = new Drive("127.0.0.14"))
			{
				xLineDevice device = drive.Device();
				ICom channel = (ICom)device.Parent;
				// Each command writes 1 to its own parameter, 42 for blink and 40 for restart, and
				// leaves change detection on.
				Assert.True(device.HasBlinkFunction);
				device.Blink();
				Assert.Equal(1.0, device[0].Parameter(42)[0].DirectAsDouble);
				Assert.True(channel.ParameterChangesDetectionEnabled);
				device.RestartDevice();
				Assert.Equal(1.0, device[0].Parameter(40)[0].DirectAsDouble);

				Assert.True(device.HasOnlineLoader);
				Assert.Equal(3.0, device.OnlineLoaderVersion);
				// Activating the online loader takes the channel offline; parameter 41 is then
				// read back through a new channel.
				device.ActivateOnlineLoader();
				Assert.False(channel.Online);
				Assert.True(channel.ParameterChangesDetectionEnabled);
				Assert.Equal(1.0, drive.Device()[0].Parameter(41)[0].DirectAsDouble);
			}
			// Both edits change the data so that the device reports neither the blink nor the
			// online loader feature.
			using (Drive drive = new Drive("127.0.0.14", "P|41|", "P|9041|"))
			{
				drive.Restart("P|42|", "P|9042|");
				xLineDevice device = drive.Device();
				Assert.False(device.HasBlinkFunction);
				Assert.False(device.HasOnlineLoader);
			}
		}

		[Fact]
		public void UnitsListsAndSaveGroups()
		{
			using (Drive drive = new Drive("127.0.0.14"))
			{
				xLineDevice device = drive.Device();
				// Base unit names map to the user's units, a suffix such as /s is kept, and an
				// unknown unit is returned as given.
				Assert.Equal("mm", device.GetUsersUnit("POS"));
				Assert.Equal("rpm/s", device.GetUsersUnit("SPEED/s"));
				Assert.Equal("krpm/s", device.GetUsersUnit("ACC"));
				Assert.Equal("(E4)Nm", device.GetUsersUnit("TORQUE"));
				Assert.Equal("V", device.GetUsersUnit("V"));
				Assert.Equal("mm", device[0].Parameter(101)[0].Unit);

				Assert.Equal(new uint[] { 200, 210, 100 }, device.MotorParameter);
				Assert.Equal(new uint[] { 200, 210, 100 }, device.EncoderParameter);

				// Ids are collected in the list's order, so a parameter listed twice shows twice.
				List<uint> excluded = new List<uint>();
				foreach (IPara para in device.SetCopyExclusionList)
					excluded.Add(para.Id);
				Assert.Equal(new uint[] { 1004, 1100, 1004 }, excluded);

				Assert.True(((xLinePara)device[0].Parameter(100)).HasSaveGroup);
				Assert.False(((xLinePara)device[0].Parameter(1004)).HasSaveGroup);
				Assert.False(((xLinePara)device[0].Parameter(220)).HasSaveGroup);
				Assert.False(((xLinePara)device[0].Parameter(104)).HasSaveGroup);
				Assert.False(((xLinePara)device[0].Parameter(1)).HasSaveGroup);
				// The global user level is singleton state shared by every test; the finally block
				// resets it to 0, and the assembly runs tests one at a time so no other test sees
				// the change.
				BService.Instance.GlobalUserLevel = (uint)UserLevels.Internal;
				try
				{
					// At Internal level parameter 1004 gains a save group and the copy exclusion
					// list becomes empty.
					Assert.True(((xLinePara)device[0].Parameter(1004)).HasSaveGroup);
					Assert.Empty(device.SetCopyExclusionList);
				}
				finally
				{
					BService.Instance.GlobalUserLevel = 0;
				}
			}
		}

		/// <summary>
		/// Translator for the test: three fixed texts map to German, and every other text is
		/// returned unchanged.
		/// </summary>
		class Dictionary : ICultureDictionary
		{
			public string Translate(string text)
			{
				switch (text)
				{
					case "Overcurrent": return "Überstrom";
					case "Check the motor cable": return "Motorkabel prüfen";
					case "xLine X1": return "xLine X1 (de)";
					default: return text;
				}
			}
		}

		[Fact]
		public void TranslationOfTheDeviceAndItsErrorTexts()
		{
			using (Drive drive = new Drive("127.0.0.14"))
			{
				xLineDevice device = drive.Device();
				// Translate reaches both the device name shown by ToString and the texts of the
				// actual error.
				device.Translate(new Dictionary());
				Assert.Equal("xLine X1 (de)", device.ToString());
				Assert.Equal("Überstrom", device.ActualError.Description);
				Assert.Equal("Motorkabel prüfen", device.ActualError.Remedy);

				// Keys pair a text with its context; six of them are error keys read while the
				// channel is online.
				List<KeyValuePair<string, string>> keys = new List<KeyValuePair<string, string>>(device.GetTranslationKeys());
				Assert.Contains(new KeyValuePair<string, string>("xLine X1", "xlineDevice name"), keys);
				Assert.Contains(new KeyValuePair<string, string>("Overcurrent", "Error E00001-00000, cause text"), keys);
				Assert.Contains(new KeyValuePair<string, string>("Check the power stage", "Error E00001-00001, remedy text"), keys);
				Assert.Contains(new KeyValuePair<string, string>("Overtemperature", "Error E00003-00000, cause text"), keys);
				Assert.Equal(6, keys.FindAll(k => k.Value.StartsWith("Error E")).Count);

				// Once the channel is offline, no error keys are returned.
				device.Parent.Online = false;
				keys = new List<KeyValuePair<string, string>>(device.GetTranslationKeys());
				Assert.Empty(keys.FindAll(k => k.Value.StartsWith("Error E")));
			}
		}
	}
}
