/*
 * Tests the digital scope of an xLineDevice. Signals come from two sources: scope signals from the
 * drive's recorder, and parameter signals from process-suitable sub parameters, with progress
 * events raised while they are determined. Channels pick signals and read recorded streams, and
 * trigger, time and control settings are written to drive parameters. Two tests change the drive
 * data to cover blank signal names and a recorder of size zero.
 */
using System;
using System.Collections.Generic;
using Vendor.DriveServiceTool.Abstracts;
using Vendor.DriveServiceTool.Interfaces;
using Vendor.DriveServiceTool.xline;
using Xunit;

namespace xline.Tests
{
	/// <summary>J15: the digital scope of a device created from the drive.</summary>
	public class ScopeTests
	{
		static IDigitalScope Scope(xLineDevice device)
		{
			// The scope is found by searching the device's tree for the first IDigitalScope
			// object.
			return (IDigitalScope)device.SearchFirst(typeof(IDigitalScope));
		}

		[Fact]
		public void SignalsAreBuiltFromTheRecorderAndTheParameters()
		{
			using (Drive drive = new Drive("127.0.0.15"))
			{
				xLineDevice device = drive.Device();
				xlineDsSignals signals = (xlineDsSignals)Scope(device).Signals;
				List<string> events = new List<string>();
				signals.StartScopeIdent += delegate(object s) { events.Add("start"); };
				signals.ProgressScopeIdent += delegate(int p, object s) { events.Add(p.ToString()); };
				signals.EndScopeIdent += delegate(object s) { events.Add("end"); };
				// Determining signals raises start, then progress values, then end; the eighth
				// event carries 70.
				signals.DetermineSignals();
				Assert.Equal("start", events[0]);
				Assert.Equal("70", events[7]);
				Assert.Equal("end", events[events.Count - 1]);

				ISignal speed = signals.IdToSignal(1, 0, DsSignalTypes.Scope);
				Assert.Equal("Speed", speed.Name);
				Assert.Equal(DsSignalValueTypes.Signed32, speed.ValueType);
				Assert.Equal(DsSignalValueTypes.Unsigned32, signals.IdToSignal(3, 0, DsSignalTypes.Scope).ValueType);
				// Signals are found by id, index and type; id 5 has no scope signal, so the lookup
				// gives null.
				Assert.Null(signals.IdToSignal(5, 0, DsSignalTypes.Scope));

				// groups and subgroups are shared by their text
				IObjectTreeNode scopeBranch = signals.SignalGroupTree.Nodes[0];
				// The first root node holds the scope signal groups: two of them, the first with
				// two subgroups.
				Assert.Equal(2, scopeBranch.Nodes.Length);
				Assert.Equal("Control", scopeBranch.Nodes[0].Text);
				Assert.Equal(2, scopeBranch.Nodes[0].Nodes.Length);
				Assert.Equal("Device", scopeBranch.Nodes[1].Text);

				// one parameter signal per process-suitable sub parameter
				Assert.Equal(4 + 4 + 1 + 1 + 1 + 3, signals.Array.Length);
				// Parameter signals are found by parameter id and sub index; parameter 100, which
				// is not process suitable, has none.
				ISignal position = signals.IdToSignal(101, 2, DsSignalTypes.Parameter);
				// A parameter signal takes its value type from its sub parameter's type.
				Assert.Equal(DsSignalValueTypes.Int32, position.ValueType);
				Assert.Equal(DsSignalValueTypes.UInt16, signals.IdToSignal(104, 0, DsSignalTypes.Parameter).ValueType);
				Assert.Equal(DsSignalValueTypes.Float32, signals.IdToSignal(1623, 1, DsSignalTypes.Parameter).ValueType);
				Assert.Null(signals.IdToSignal(100, 0, DsSignalTypes.Parameter));
			}
		}

		[Fact]
		public void ChannelsSelectSignalsAndReadRecords()
		{
			using (Drive drive = new Drive("127.0.0.15"))
			{
				IDigitalScope scope = Scope(drive.Device());
				xlineDsChannel speed = (xlineDsChannel)scope.Channels[0];
				xlineDsChannel status = (xlineDsChannel)scope.Channels[1];
				xlineDsChannel current = (xlineDsChannel)scope.Channels[2];
				Assert.Equal("Speed", speed.Signal.Name);
				Assert.True(speed.On);
				// The first channel starts on the Speed signal, with a current value of 12.5.
				Assert.Equal(12.5, speed.Value);

				// no signal matched the second channel's parameters: switched off at creation
				Assert.Null(status.Signal);
				Assert.False(status.On);
				Assert.Empty(status.Stream);
				// Setting a signal, switching on and moving to the right axis affect only this
				// channel.
				status.Signal = scope.Signals.IdToSignal(3, 0, DsSignalTypes.Scope);
				status.On = true;
				status.RightAxis = true;
				Assert.Equal("Status", status.Signal.Name);
				Assert.True(status.On);
				Assert.True(status.RightAxis);
				Assert.False(speed.RightAxis);

				List<int> progress = new List<int>();
				speed.ProgressTransientRead += delegate(int p, object s) { progress.Add(p); };
				// Reading Stream raises progress 0, 33 and 66 before it returns 299 samples.
				double[] values = speed.Stream;
				Assert.Equal(new int[] { 0, 33, 66 }, progress);
				Assert.Equal(299, values.Length);
				Assert.Equal(-99.0, values[0]);
				Assert.Equal(199.0, values[298]);
				// Status values above the Int32 range and fractional Current values come through
				// as doubles.
				Assert.Equal(4000000001.0, status.Stream[0]);
				Assert.Equal(0.5, current.Stream[0]);
				Assert.Equal(149.5, current.Stream[298]);
			}
		}

		[Fact]
		public void RecorderWithoutSignalsOrSamples()
		{
			// The data is edited to blank signal names and, after a restart, to a recorder size of
			// 0.
			using (Drive drive = new Drive("127.0.0.15", "ValName||0|32|0|0|Speed;Current;Status;Torque;;", "ValName||0|32|0|0|;;;;;"))
			{
				drive.Restart("Size||0|65535|0|0|300", "Size||0|65535|0|0|0");
				IDigitalScope scope = Scope(drive.Device());
				xlineDsSignals signals = (xlineDsSignals)scope.Signals;
				List<int> progress = new List<int>();
				signals.ProgressScopeIdent += delegate(int p, object s) { progress.Add(p); };
				signals.DetermineSignals();
				// no scope signal: the parameter signals alone
				Assert.Equal(70, progress[progress.Count - 1]);
				// Progress still ends at 70, and 10 signals remain.
				Assert.Equal(10, signals.Array.Length);

				xlineDsChannel channel = (xlineDsChannel)scope.Channels[0];
				channel.Signal = signals.IdToSignal(104, 0, DsSignalTypes.Parameter);
				// With a zero-size recorder, even a channel with a signal reads an empty stream.
				Assert.Empty(channel.Stream);
			}
		}

		[Fact]
		public void TriggerTimeAndControl()
		{
			using (Drive drive = new Drive("127.0.0.15"))
			{
				xLineDevice device = drive.Device();
				IDigitalScope scope = Scope(device);
				xlineDsTrigger trigger = (xlineDsTrigger)scope.Trigger;
				// The trigger starts on Speed and can be moved to a parameter signal, here
				// parameter 104.
				Assert.Equal("Speed", trigger.Signal.Name);
				trigger.Signal = scope.Signals.IdToSignal(104, 0, DsSignalTypes.Parameter);
				Assert.Equal(104, trigger.Signal.Id);
				trigger.Mode = DsTriggerModes.FallingEdge;
				Assert.Equal(DsTriggerModes.FallingEdge, trigger.Mode);
				trigger.Level = 55.5;
				Assert.Equal(55.5, trigger.Level);
				Assert.Equal(0, trigger.TriggerBit);
				trigger.TriggerBit = 5;
				Assert.Equal(5, trigger.TriggerBit);
				trigger.BitTriggerMode = true;
				Assert.True(trigger.BitTriggerMode);

				xlineDsTime time = (xlineDsTime)scope.Time;
				Assert.Equal(1.0, time.SamplingTime);
				Assert.Equal(300.0, time.RecordingTime);
				Assert.Equal(0.125, time.BaseSamplingTime);
				time.SamplingTime = 2;
				// Sampling time 2 is stored as 2000 in parameter 1609, a factor of 1000.
				Assert.Equal(2000.0, device[0].Parameter(1609)[0].DirectAsDouble);

				// the pre-trigger time is a percentage of the recording time
				trigger.PreTrigger = 20;
				// With a recording time of 300, PreTrigger 20 gives 20% of 300 = 60, and
				// PreTriggerTime 30 gives 30 / 300 = 10%.
				Assert.Equal(60.0, trigger.PreTriggerTime);
				trigger.PreTriggerTime = 30;
				Assert.Equal(10.0, trigger.PreTrigger);

				xlineDsControl control = (xlineDsControl)scope.Control;
				ISubPara command = device[0].Parameter(1624)[0];
				control.Start();
				// Start, manual trigger and stop write 1, 2 and 0 to command parameter 1624.
				Assert.Equal(1.0, command.DirectAsDouble);
				control.TriggerManually();
				Assert.Equal(2.0, command.DirectAsDouble);
				control.Stop();
				Assert.Equal(0.0, command.DirectAsDouble);
				Assert.Equal(DsScopeStates.Stopped, control.State);
			}
		}
	}
}
