// Stand-in for the drive service tool (the host program that loads the xLine module):
// the digital scope bases (signals, channels, trigger, time, control) and the signal tree.
using System;
using System.Collections.Generic;
using Vendor.DriveServiceTool.Interfaces;

namespace Vendor.DriveServiceTool.Abstracts
{
	/// <summary>A part of the digital scope; switches the channel's change detection around writes.</summary>
	[Serializable]
	public abstract class ADsObject : ADmObject
	{
		public ADsObject(string textId) : base(textId) { }
		public ADsObject(uint id, string textId) : base(id, textId) { }

		protected abstract string TypeOfId { get; }
		public override string Name { get { return TypeOfId; } }

		protected void ParameterChangesDetectionDisable()
		{
			SetChangesDetection(false);
		}

		protected void ParameterChangesDetectionEnable()
		{
			SetChangesDetection(true);
		}

		/// <summary>A part not yet in the tree has no channel to switch.</summary>
		private void SetChangesDetection(bool enabled)
		{
			ICom com = SearchBackward(typeof(ICom)) as ICom;
			if (com != null)
				com.ParameterChangesDetectionEnabled = enabled;
		}
	}

	[Serializable]
	public abstract class ADigitalScope : ADsObject, IDigitalScope
	{
		public ADigitalScope() : base("Digital scope") { }
		public abstract IDsChannel[] Channels { get; }
		public abstract IDsTrigger Trigger { get; }
		public abstract IDsControl Control { get; }
		public abstract IDsSignals Signals { get; }
		public abstract IDsTime Time { get; }
	}

	[Serializable]
	public abstract class ADsSignals : ADsObject, IDsSignals
	{
		public ADsSignals(string textId) : base(textId) { }
		public abstract event StartScope StartScopeIdent;
		public abstract event ProgressScope ProgressScopeIdent;
		public abstract event EndScope EndScopeIdent;
		public virtual bool CanChangeSignalType { get { return true; } }
		public abstract void DetermineSignals();
		public abstract ISignal[] Array { get; }
		public abstract IObjectTreeNode SignalGroupTree { get; }
		public abstract ISignal IdToSignal(int Id, int SubId, DsSignalTypes SignalType);
	}

	[Serializable]
	public abstract class ADsChannel : ADsObject, IDsChannel
	{
		public ADsChannel(uint channelIndex) : base(channelIndex, "Channel " + channelIndex) { }
		public abstract event StartScope StartTransientRead;
		public abstract event ProgressScope ProgressTransientRead;
		public abstract event EndScope EndTransientRead;
		public abstract ISignal Signal { get; set; }
		public abstract bool RightAxis { get; set; }
		public abstract bool On { get; set; }
		public abstract double Value { get; }
		public abstract IDsSignals SignalSelection { get; }
		public abstract double[] Stream { get; }
	}

	[Serializable]
	public abstract class ADsControl : ADsObject, IDsControl
	{
		public ADsControl(string textId) : base(textId) { }
		public abstract void Start();
		public abstract void Stop();
		public abstract void TriggerManually();
		public abstract DsScopeStates State { get; }
	}

	[Serializable]
	public abstract class ADsTime : ADsObject, IDsTime
	{
		public ADsTime(string textId) : base(textId) { }
		public abstract double SamplingTime { get; set; }
		public abstract double RecordingTime { get; set; }
		public abstract double BaseSamplingTime { get; }
	}

	[Serializable]
	public abstract class ADsTrigger : ADsObject, IDsTrigger
	{
		public ADsTrigger(string textId) : base(textId) { }
		public abstract ISignal Signal { get; set; }
		public abstract DsTriggerModes Mode { get; set; }
		public abstract double Level { get; set; }
		public abstract double PreTriggerTime { get; set; }
		public abstract double PreTrigger { get; set; }
		public abstract int TriggerBit { get; set; }
		public abstract bool BitTriggerMode { get; set; }
		public abstract bool CanBitTrigger { get; }
		public abstract IDsSignals SignalSelection { get; }
	}

	/// <summary>A signal the scope can record: a scope value of the device or a parameter.</summary>
	[Serializable]
	public class ADsSignal : ISignal
	{
		public AObjectTreeNode groupBranch;
		public string description;
		public int id;
		public int subId;
		public string name;
		public DsSignalValueTypes valueType;
		public string unit;
		public DsSignalTypes type;

		/// <summary>A signal of the device's recorder.</summary>
		public ADsSignal(IParaDevice device) { }
		/// <summary>A parameter signal.</summary>
		public ADsSignal(ISubPara subPara) { }

		public int Id { get { return id; } }
		public int SubId { get { return subId; } }
		public DsSignalTypes Type { get { return type; } }
		public DsSignalValueTypes ValueType { get { return valueType; } }
		public string Name { get { return name; } }
	}

	[Serializable]
	public class AObjectTreeNode : IObjectTreeNode
	{
		private string text;
		private List<IObjectTreeNode> nodes = new List<IObjectTreeNode>();

		public AObjectTreeNode(string text) { this.text = text; }
		public string Text { get { return text; } }
		public IObjectTreeNode[] Nodes { get { return nodes.ToArray(); } }
		public void Add(AObjectTreeNode node) { nodes.Add(node); }
	}
}
