/*
 * Builds a digital scope from a parameter device as a tree of child objects. SetDevice clears
 * earlier children and then adds a signals selector, a "Channels" folder with one channel per
 * child of the ChannelWhat parameter, and control, time and trigger objects. The overridden
 * properties return those objects, so they stay null until SetDevice has run, for example after
 * the parameterless constructor.
 */
using System;
using Vendor.DriveServiceTool.Abstracts;
using Vendor.DriveServiceTool.Interfaces;

namespace Vendor.DriveServiceTool.xline
{
	[Serializable()]
	public class xlineDigitalScope : ADigitalScope
	{
		/// <summary>
		/// Parameter ids of the scope; SetDevice reads only ChannelWhat.
		/// </summary>
		public enum ScopeParaIds
		{
			ValID = 1601,
			ValName = 1602,
			ValType = 1603,
			ValDescription = 1604,
			ValUnit = 1605,
			ValGroup = 1606,
			ValSubGroup = 1607,
			NumScopeVals = 1608,
			Time = 1609,
			ChannelWhat = 1610,
			ChannelId = 1611,
			State = 1612,
			ScopeTS = 1613,
			RecordSize = 1614,
			RecAddress = 1615,
			RecData = 1616,
			TrigWhat = 1617,
			TrigID = 1618,
			TrigMode = 1619,
			TrigLevel = 1620,
			PreTrig = 1621,
			TrigBit = 1622,
			ChannelVal = 1623,
			Control = 1624,
			TrigBitEn = 1625,
			ChannelSubId = 1626,
			TrigSubId = 1627,
			ChannelEn = 1628,
			yAxis = 1629
		}


		private xlineDsChannel[] channels;

		private xlineDsControl control;

		private xlineDsSignals signals;

		private xlineDsTime time;

		private xlineDsTrigger trigger;

		private int channelCount;

		public xlineDigitalScope()
		{
			// A fixed identifier shared by every instance.
			Guid = new Guid("{55DEEEDF-58F8-432b-8929-39ED77504E43}");
		}

		public xlineDigitalScope(IParaDevice device) : this()
		{
			SetDevice(device);
		}

    /// <summary>
    /// base.Clear runs first, so calling this again replaces the old children instead of adding to
    /// them.
    /// </summary>
    public void SetDevice(IParaDevice device)
    {
      base.Clear();

      // create signals selector
      this.Add(signals = new xlineDsSignals(device));
      // Signals are determined before the channels and the trigger receive the signals object.
      signals.DetermineSignals();

      // create channels folder
      BFolder channelsFolder = new BFolder("Channels");
      this.Add(channelsFolder);

      // create channels
      channelCount = (int)(device[0].Parameter((uint)ScopeParaIds.ChannelWhat)).ChildCount;
      channels = new xlineDsChannel[channelCount];
      for (uint i = 0; i < channelCount; i++)
      {
        channelsFolder.Add(channels[i] = new xlineDsChannel(device, signals, i));
      }
 
      // control, time and trigger
      this.Add(control = new xlineDsControl(device));
      this.Add(time = new xlineDsTime(device));
      // The trigger gets the same signals object through the Signals property.
      this.Add(trigger = new xlineDsTrigger(device, this.Signals));
    }

		public override IDsChannel[] Channels
		{
			get
			{
				return channels;
			}
		}

		public override IDsTrigger Trigger
		{
			get
			{
				return trigger;
			}
		}

		public override IDsControl Control
		{
			get
			{
				return control;
			}
		}

		public override IDsSignals Signals
		{
			get
			{
				return signals;
			}
		}

		public override IDsTime Time
		{
			get
			{
				return time;
			}
		}

		protected override string TypeOfId
		{
			get
			{
				return "Digital scope";
			}
		}
	}
}
