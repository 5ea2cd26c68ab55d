// Stand-in for the drive service tool (the host program that loads the xLine module):
// the interfaces, enumerations and delegates the module uses, with only the members it calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Vendor.DriveServiceTool.Interfaces
{
	/// <summary>User levels of the host, lowest first.</summary>
	public enum UserLevels : uint
	{
		Observer = 0,
		Fitter,
		LocalAdmin,
		GlobalAdmin,
		Internal = 4,
		NoOne
	}

	/// <summary>How a sub parameter's value is shown.</summary>
	public enum ShowTypes
	{
		none,
		hex,
		binary,
		readOnly
	}

	/// <summary>Kinds of scope signals; the device's channel and trigger "what" codes.</summary>
	public enum DsSignalTypes
	{
		Scope = 0,
		Parameter = 1,
		i61131 = 2,
		parameter = 3,
		channel = 4
	}

	/// <summary>Value types of scope signals; each width and sign has two names of one value.</summary>
	public enum DsSignalValueTypes
	{
		Unsigned8 = 1,
		UInt8 = 1,
		Unsigned16 = 2,
		UInt16 = 2,
		Unsigned32 = 3,
		UInt32 = 3,
		Signed8 = 4,
		Int8 = 4,
		Signed16 = 5,
		Int16 = 5,
		Signed32 = 6,
		Int32 = 6,
		Float32 = 7
	}

	public enum DsTriggerModes
	{
		RisingEdge = 0,
		FallingEdge,
		BothEdges,
		AboveLevel,
		BelowLevel
	}

	public enum DsScopeStates
	{
		Stopped = 0,
		WaitForTrigger,
		Recording,
		Ready
	}

	public delegate void StartSequence(object sender);
	public delegate void ProgressSequence(int percent, object sender);
	public delegate void EndSequence(object sender);
	public delegate void DeviceHandler(ICom sender, IParaDevice device);
	public delegate void StartScope(object sender);
	public delegate void ProgressScope(int percent, object sender);
	public delegate void EndScope(object sender);

	public interface IDmObject : IEnumerable
	{
		uint Id { get; }
		string TextId { get; }
		string Introduction { get; }
		bool Online { get; set; }
		IDmObject Parent { get; }
		int ChildCount { get; }
		IDmObject[] Childs { get; }
		void Search(Type type, ArrayList list);
		IDmObject SearchFirst(Type type);
		IDmObject SearchBackward(Type type);
		void Update();
	}

	public interface ICom : IDmObject
	{
		bool ParameterChangesDetectionEnabled { get; set; }
		Stream CreateParaStream(IPara para);
		object Read(ISubPara subPara);
		void Write(ISubPara subPara, object newValue);
	}

	public interface IParaStream
	{
		void UpdateStream(int subId, int subParaCount, bool rearrange);
		void FlushPara(int subId, int subParaCount);
		string ConvertToString();
	}

	public interface IPara : IDmObject
	{
		ISubPara this[uint id] { get; }
		IParaStream ParaStream { get; }
		bool[] SaveGroups { get; }
		uint ReadLevel { get; }
		uint WriteLevel { get; }
		bool IsProcessSuitable { get; }
		bool IsInteractive { get; }
	}

	public interface ISubPara : IDmObject
	{
		double DirectAsDouble { get; set; }
		string DirectAsString { get; set; }
		double AsDouble { get; }
		string AsString { get; }
		double Min { get; }
		double Max { get; }
		bool IsNumerical { get; }
		Type NativeDataType { get; }
		string Unit { get; }
	}

	public interface IParaGroup : IDmObject
	{
		string PartialRootPath(Type type);
	}

	public interface IParaSet : IDmObject
	{
		IPara Parameter(uint id);
		IPara[] Parameters { get; }
	}

	public interface IParaDevice : IDmObject
	{
		IParaSet this[uint index] { get; }
		uint DeviceType { get; }
		string SwVersionString { get; }
		string GetUsersUnit(string deviceUnit);
	}

	public interface IException
	{
		string AdditionalInfo { get; }
	}

	public interface IDeviceError
	{
		uint Id { get; }
		uint SubId { get; }
		string Description { get; }
		string Remedy { get; }
		uint TimeStamp { get; }
		string Info { get; }
		string Source { get; }
	}

	public interface ICultureDictionary
	{
		string Translate(string text);
	}

	public interface ICultureDictionaryClient
	{
		void Translate(ICultureDictionary dictionary);
	}

	public interface IWaitMessage
	{
		void ShowMessage(string text);
		void Close();
	}

	/// <summary>A service that registers the files it writes (not the stand-in service).</summary>
	public interface IRegisterService
	{
	}

	public interface IObjectTreeNode
	{
		string Text { get; }
		IObjectTreeNode[] Nodes { get; }
	}

	public interface ISignal
	{
		int Id { get; }
		int SubId { get; }
		DsSignalTypes Type { get; }
		DsSignalValueTypes ValueType { get; }
		string Name { get; }
	}

	public interface IDsSignals : IDmObject
	{
		ISignal[] Array { get; }
		ISignal IdToSignal(int Id, int SubId, DsSignalTypes SignalType);
	}

	public interface IDsChannel : IDmObject
	{
	}

	public interface IDsTrigger : IDmObject
	{
	}

	public interface IDsControl : IDmObject
	{
	}

	public interface IDsTime : IDmObject
	{
		double RecordingTime { get; set; }
	}

	public interface IDigitalScope : IDmObject
	{
		IDsChannel[] Channels { get; }
		IDsTrigger Trigger { get; }
		IDsControl Control { get; }
		IDsSignals Signals { get; }
		IDsTime Time { get; }
	}
}

namespace Vendor.DriveServiceTool.IFrame
{
	/// <summary>A parameter device with tool buttons in the host's frame.</summary>
	public interface IGuiParaDevice
	{
	}

	public interface IGroupToolButton
	{
		string Text { get; }
		string ToolTipText { get; }
	}
}
