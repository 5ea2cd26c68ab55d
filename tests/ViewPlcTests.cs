/*
 * Parameter view files are copied from the Drive's directory into the service's view directory,
 * and a new xLineDevice is built to show what those views produce. That covers extra parameter
 * sets, groups, renamed parameters, sub parameter settings, buttons and access levels. The
 * "global" and "local" view kinds are copied separately, so each test chooses which views the
 * device sees. The last test writes registry keys under the directory named by MONO_REGISTRY_PATH
 * and checks the xlinePLC entry's executable path, its option list and the project file copied
 * from a template.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Vendor.DriveServiceTool.Abstracts;
using Vendor.DriveServiceTool.IFrame;
using Vendor.DriveServiceTool.Interfaces;
using Vendor.DriveServiceTool.xline;
using Xunit;

namespace xline.Tests
{
	/// <summary>J7 and J18: parameter views, and the PLC tool entry.</summary>
	public class ViewPlcTests
	{
		/// <summary>
		/// Copies every file of one view kind into a same-named subdirectory of the service's view
		/// directory. File.Copy does not overwrite, so a file that already exists there makes it
		/// throw.
		/// </summary>
		static void CopyViews(string kind)
		{
			string target = Path.Combine(BService.Instance.Directories.DirParameterViews, kind);
			Directory.CreateDirectory(target);
			foreach (string file in Directory.GetFiles(Path.Combine(Drive.Dir, "views", kind)))
				File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
		}

		/// <summary>
		/// Looks up a child by its TextId and fails the test when there is none. Both casts throw
		/// if the objects are not ADmObject.
		/// </summary>
		static ADmObject Child(IDmObject parent, string textId)
		{
			ADmObject child = (ADmObject)((ADmObject)parent)[textId];
			Assert.NotNull(child);
			return child;
		}

		[Fact]
		public void ViewsBecomeParameterSets()
		{
			using (Drive drive = new Drive("127.0.0.16"))
			{
				CopyViews("global");
				CopyViews("local");
				xLineDevice device = drive.Device();
				// With both global and local views present, the native parameter set gets access
				// level 3 and the device holds three parameter sets.
				Assert.Equal(3u, ((ADmObject)device[0]).AccessLevel);
				Assert.Equal(3, device.ParaSets.Length);
				AParaSet service = (AParaSet)device[1];
				Assert.Equal("Service", service.TextId);
				Assert.Equal(1u, service.AccessLevel);
				Assert.Equal("My view", device[2].TextId);

				// groups by their path, at their positions, "Others" last
				Assert.Equal("Drive", ((ADmObject)service).ChildAt(0).TextId);
				Assert.Equal("Positions", ((ADmObject)service).ChildAt(1).TextId);
				Assert.Equal("Others", ((ADmObject)service).ChildAt(service.ChildCount - 1).TextId);
				ADmObject drivePart = Child(service, "Drive");
				Assert.Equal("The drive", drivePart.Introduction);
				Assert.NotNull(drivePart.Icon);
				// Within a group, children follow the view's order rather than their ids: id 3
				// comes before id 1.
				Assert.Equal(3u, drivePart.ChildAt(0).Id);
				Assert.Equal(1u, drivePart.ChildAt(1).Id);
				Assert.Equal("Motor", drivePart.ChildAt(2).TextId);

				// parameters renamed, relevelled and with the view's save groups
				IPara axis = (IPara)Child(drivePart, "Axis name");
				// The view overrides the native read and write levels and save groups, and renames
				// the parameter's first sub parameter to Name.
				Assert.Equal(1u, axis.ReadLevel);
				Assert.Equal(2u, axis.WriteLevel);
				Assert.True(axis.SaveGroups[1]);
				Assert.Equal("Name", axis[0].TextId);

				// sub parameters with the view's unit, range and default; a substitution list
				IPara motor = (IPara)Child(Child(drivePart, "Motor"), "Motor data");
				ASubPara poles = (ASubPara)motor[0];
				Assert.Equal(ShowTypes.readOnly, poles.ShowType);
				Assert.Equal(new string[] { "One pair", "Two pairs", "3", "Four pairs" }, poles.RangeAsList);
				ASubPara speed = (ASubPara)motor[1];
				Assert.Equal("1/min", speed.BaseUnit);
				Assert.Equal(6000.0, speed.Max);
				Assert.Equal(1500.0, speed.DefaultAsDouble);

				// the copy shares the native parameter's stream
				speed.DirectAsDouble = 2500;
				// The value written through the view's copy reads back from the native parameter
				// 100, sub parameter 1, on the same device.
				Assert.Equal(2500.0, device[0].Parameter(100)[1].DirectAsDouble);

				// unplaced parameters of read level 2 or lower go to "Others", by native group
				ADmObject others = Child(service, "Others");
				Assert.NotNull(((AParaSet)service).Parameter(105));
				Assert.NotNull(Child(Child(others, "Scope"), "DS_ValId"));
				// Parameter 105 is placed under Others, while parameter 90 is left out of the
				// Service set entirely.
				Assert.Null(((AParaSet)service).Parameter(90));

			}
		}

		[Fact]
		public void HighestGlobalViewWithButtonsAndAFallbackToTheNativeDefinition()
		{
			using (Drive drive = new Drive("127.0.0.16"))
			{
				CopyViews("global");
				xLineDevice device = drive.Device();
				// Only the global views are copied here, so the device has the native set and one
				// Service set, plus the single Scope button that the views define.
				Assert.Equal(2, device.ParaSets.Length);
				Assert.Equal("Service", device[1].TextId);
				Assert.Single(device.Buttons);
				Assert.Equal("Scope", device.Buttons[0].Text);
				Assert.NotNull(((AGroupToolButton)device.Buttons[0]).Icon);
				Assert.Contains(BService.Instance.MessageCollection.Messages,
					m => m.Kind == MessageKinds.Warning && m.Info == "Invalid mix of string and numerical type");
				// For IO_Inputs, the view mixes string and numerical types, so the device logs a
				// warning and keeps the native definition: a BSubParaUInt16 shown as binary.
				IPara inputs = (IPara)Child(Child(Child(device[1], "Others"), "Device"), "IO_Inputs");
				Assert.IsType<BSubParaUInt16>(inputs[0]);
				Assert.Equal(ShowTypes.binary, ((ASubPara)inputs[0]).ShowType);

				// a view layout longer than the shared stream falls back too
				Assert.Contains(BService.Instance.MessageCollection.Messages,
					m => m.Kind == MessageKinds.Warning && m.Text == "Unmatching parameter definition in parameter view. Taking native definition");
				IPara label = (IPara)Child(Child(Child(device[1], "Others"), "Motion"), "MP_Label");
				// For MP_Label, the native definition keeps a maximum string length of 8.
				Assert.Equal(8, ((ASubPara)label[0]).MaxStringLength);
			}
		}

		[Fact]
		public void LocalViewsAloneGiveAccessLevelTwo()
		{
			using (Drive drive = new Drive("127.0.0.16"))
			{
				// Before any views are copied, the native set has access level 0. Local views
				// alone raise it to 2, and the Favourites group renames the first sub parameter of
				// Operating hours.
				Assert.Equal(0u, ((ADmObject)drive.Device()[0]).AccessLevel);
				CopyViews("local");
				xLineDevice device = drive.Device();
				Assert.Equal(2u, ((ADmObject)device[0]).AccessLevel);
				IPara hours = (IPara)Child(Child(device[1], "Favourites"), "Operating hours");
				Assert.Equal("Hours run", hours[0].TextId);
			}
		}

		[Fact]
		public void PlcToolPathOptionsAndProjectFile()
		{
			using (Drive drive = new Drive("127.0.0.16"))
			{
				xlinePLC plc = (xlinePLC)drive.Device().SearchFirst(typeof(xlinePLC));
				// Mono keeps its emulated registry under the directory named by
				// MONO_REGISTRY_PATH, so the keys written below go into the Drive's work
				// directory.
				Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(drive.Work, "registry"));
				// Before any key exists, the path is empty and there are no options.
				Assert.Equal("", plc.ExecutablePath);
				Assert.Empty(plc.OptionList);

				// the keys as the PLC tool's installer writes them
				RegistryKey app = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\CoDeSys.exe");
				app.SetValue("", "/opt/plc/CoDeSys.exe");
				app.Close();
				RegistryKey open = Registry.ClassesRoot.CreateSubKey("projectfile\\shell\\Open\\command");
				open.SetValue("", "\"/opt/plc/CoDeSys.exe\" --project:\"%1\" --profile:\"xLine\"");
				open.Close();
				File.WriteAllText(Path.Combine(drive.Work, "template.project"), "template");

				// The same xlinePLC object now returns the App Paths value, so the registry is
				// read each time the property is accessed. The option list drops the executable
				// from the open command and fills in %1 with Project.project in the work
				// directory. Each remaining argument keeps its leading space, and template.project
				// has been copied to that project path.
				Assert.Equal("/opt/plc/CoDeSys.exe", plc.ExecutablePath);
				string project = Path.Combine(drive.Work, "Project.project");
				Assert.Equal(new string[] { " --project:\"" + project + "\"", " --profile:\"xLine\"" }, plc.OptionList);
				Assert.Equal("template", File.ReadAllText(project));
			}
		}
	}
}
