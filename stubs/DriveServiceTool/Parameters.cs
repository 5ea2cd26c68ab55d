// Stand-in for the drive service tool (the host program that loads the xLine module):
// parameter sets, groups, parameters, their byte streams and the typed sub parameters.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using Vendor.DriveServiceTool.Interfaces;

namespace Vendor.DriveServiceTool.Abstracts
{
	[Serializable]
	public abstract class AParaSet : ADmObject, IParaSet
	{
		public AParaSet(uint id, string textId) : base(id, textId) { }
		public AParaSet(string textId, uint level) : base(textId, level) { }

		/// <summary>The parameter with this id below the set, or null.</summary>
		public IPara Parameter(uint paraId)
		{
			foreach (IPara para in Parameters)
				if (para.Id == paraId)
					return para;
			return null;
		}

		public IPara[] Parameters
		{
			get
			{
				ArrayList list = new ArrayList();
				Search(typeof(IPara), list);
				return (IPara[])list.ToArray(typeof(IPara));
			}
		}
	}

	[Serializable]
	public class BParaGroup : ADmObject, IParaGroup
	{
		public BParaGroup(uint id, string textId) : base(id, textId) { }
		public BParaGroup(string textId) : base(textId) { }
	}

	/// <summary>
	/// The bytes of one parameter's sub parameters, laid out one after the other.
	/// </summary>
	[Serializable]
	public abstract class AParaStream : MemoryStream, IParaStream
	{
		private APara owner;

		public AParaStream(APara para, uint level)
		{
			owner = para;
		}

		public bool Online { get { return owner.Online; } }

		public abstract void UpdateStream(int subId, int subParaCount, bool rearrange);
		public abstract void FlushPara(int subId, int subParaCount);

		/// <summary>The stream's bytes as hex text; APara.InitStream reads it back.</summary>
		public string ConvertToString()
		{
			return BitConverter.ToString(ToArray()).Replace("-", "");
		}
	}

	[Serializable]
	public abstract class APara : ADmObject, IPara
	{
		public enum MemoryTypes { Volatile, SubOpt, Eeprom }

		public bool interactive;
		public bool processSuitable;
		public MemoryTypes memType;
		private uint readLevel;
		private uint writeLevel;
		private bool[] saveGroups;
		private IParaStream paraStream;

		public APara(uint id, string textId, uint readLevel, uint writeLevel, bool[] saveGroups)
			: base(id, textId)
		{
			this.readLevel = readLevel;
			this.writeLevel = writeLevel;
			this.saveGroups = saveGroups;
		}

		/// <summary>A copy that shares the given stream (a view of a native parameter).</summary>
		public APara(uint id, string textId, uint readLevel, uint writeLevel, bool[] saveGroups, IParaStream paraStream)
			: this(id, textId, readLevel, writeLevel, saveGroups)
		{
			this.paraStream = paraStream;
		}

		public uint ReadLevel { get { return readLevel; } }
		public uint WriteLevel { get { return writeLevel; } }
		public bool[] SaveGroups { get { return saveGroups; } }
		public bool IsProcessSuitable { get { return processSuitable; } }
		public bool IsInteractive { get { return interactive; } }
		public MemoryTypes MemType { get { return memType; } }
		public abstract void Save();
		public virtual bool HasSaveGroup { get { return false; } }

		public ISubPara this[uint subId]
		{
			get
			{
				ISubPara sub = Child(subId) as ISubPara;
				if (sub == null)
					throw new IndexOutOfRangeException(string.Format("Parameter {0} has no sub parameter {1}", Id, subId));
				return sub;
			}
		}

		/// <summary>
		/// Created by the nearest channel, which lays the sub parameters out, unless one was handed
		/// in (then CheckStreamArrangement lays them out).
		/// </summary>
		public IParaStream ParaStream
		{
			get
			{
				if (paraStream == null)
				{
					paraStream = (IParaStream)((ICom)SearchBackward(typeof(ICom))).CreateParaStream(this);
					Arrange();
				}
				return paraStream;
			}
		}

		/// <summary>
		/// Sets each sub parameter's StreamPos, one after the other, each as long as the channel sizes
		/// it; returns the length of the layout.
		/// </summary>
		private int Arrange()
		{
			ACom com = (ACom)SearchBackward(typeof(ACom));
			int pos = 0;
			foreach (ASubPara sub in this)
			{
				sub.StreamPos = pos;
				pos += com.GetStreamPositionOffset(sub);
			}
			return pos;
		}

		/// <summary>
		/// Lays the sub parameters out; fails when the layout is longer than a stream that already
		/// holds values.
		/// </summary>
		public void CheckStreamArrangement()
		{
			int pos = Arrange();
			long length = ((Stream)ParaStream).Length;
			if (length != 0 && pos > length)
				throw new Exception(string.Format("Sub parameters of {0} need {1} bytes, its stream holds {2}", this, pos, length));
		}

		/// <summary>Reads all sub parameters from the drive.</summary>
		public override void Update()
		{
			ParaStream.UpdateStream(0, ChildCount, true);
		}

		/// <summary>Sets the stream from the text of AParaStream.ConvertToString.</summary>
		public void InitStream(string text)
		{
			byte[] data = Tools.ConvertHexStringToByteArray(text);
			Stream stream = (Stream)ParaStream;
			stream.SetLength(0);
			stream.Write(data, 0, data.Length);
		}
	}

	/// <summary>
	/// A sub parameter: its value lives in the parent parameter's stream at StreamPos and is
	/// read and written through the channel.
	/// </summary>
	[Serializable]
	public abstract class ASubPara : ADmObject, ISubPara
	{
		private int streamPos = -1;
		protected string unit = "";
		protected ShowTypes showType;
		protected string[] valueText;
		protected string[] introText;
		protected Guid[] groupReferences;

		public ASubPara(uint id, string textId) : base(id, textId) { }

		public int StreamPos { get { return streamPos; } set { streamPos = value; } }
		public abstract Type NativeDataType { get; }
		public abstract bool IsNumerical { get; }
		public virtual int MaxStringLength { get { return 0; } }
		public virtual double Min { get { return 0; } }
		public virtual double Max { get { return 0; } }
		public virtual double DefaultAsDouble { get { return 0; } }
		public virtual string DefaultAsString { get { return Convert.ToString(DefaultAsDouble, CultureInfo.InvariantCulture); } }
		public ShowTypes ShowType { get { return showType; } }
		public string BaseUnit { get { return unit; } }
		public string TypeOf { get { return GetType().Name; } }
		public bool IsList { get { return valueText != null && valueText.Length != 0; } }
		public string[] RangeAsList { get { return valueText; } }
		public string[] RangeIntroAsList { get { return introText; } }

		/// <summary>The unit in the user's units of the device.</summary>
		public string Unit
		{
			get
			{
				IParaDevice device = SearchBackward(typeof(IParaDevice)) as IParaDevice;
				return device == null ? unit : device.GetUsersUnit(unit);
			}
		}

		public void SetValueText(string[] values) { valueText = values; }
		public void SetIntroText(string[] intros) { introText = intros; }
		public void SetGroupReferences(Guid[] references) { groupReferences = references; }

		private ICom Com { get { return (ICom)SearchBackward(typeof(ICom)); } }
		private IPara Para { get { return (IPara)Parent; } }

		/// <summary>Reads this sub parameter's bytes from the drive.</summary>
		public override void Update()
		{
			Para.ParaStream.UpdateStream((int)Id, 1, false);
		}

		public double AsDouble { get { return Convert.ToDouble(Com.Read(this), CultureInfo.InvariantCulture); } }
		public string AsString { get { return Convert.ToString(Com.Read(this), CultureInfo.InvariantCulture); } }

		public double DirectAsDouble
		{
			get { Update(); return AsDouble; }
			set { WriteValue(value); }
		}

		public string DirectAsString
		{
			get { Update(); return AsString; }
			set { WriteValue(value); }
		}

		private void WriteValue(object value)
		{
			Com.Write(this, Convert.ChangeType(value, NativeDataType, CultureInfo.InvariantCulture));
			Para.ParaStream.FlushPara((int)Id, 1);
		}
	}

	/// <summary>A numerical sub parameter with range and default.</summary>
	[Serializable]
	public abstract class ANumSubPara : ASubPara
	{
		private double min, max, def;

		public ANumSubPara(uint id, string textId, ShowTypes showType, string unit, double min, double max, double def)
			: base(id, textId)
		{
			this.showType = showType;
			this.unit = unit;
			this.min = min;
			this.max = max;
			this.def = def;
		}

		public override bool IsNumerical { get { return true; } }
		public override double Min { get { return min; } }
		public override double Max { get { return max; } }
		public override double DefaultAsDouble { get { return def; } }
	}

	[Serializable]
	public class BSubParaInt8 : ANumSubPara
	{
		public BSubParaInt8(uint id, string textId, ShowTypes showType, string unit, sbyte min, sbyte max, sbyte def) : base(id, textId, showType, unit, min, max, def) { }
		public BSubParaInt8(uint id, string textId, ShowTypes showType, sbyte min, sbyte max, sbyte def) : base(id, textId, showType, "", min, max, def) { }
		public override Type NativeDataType { get { return typeof(sbyte); } }
	}

	[Serializable]
	public class BSubParaInt16 : ANumSubPara
	{
		public BSubParaInt16(uint id, string textId, ShowTypes showType, string unit, short min, short max, short def) : base(id, textId, showType, unit, min, max, def) { }
		public BSubParaInt16(uint id, string textId, ShowTypes showType, short min, short max, short def) : base(id, textId, showType, "", min, max, def) { }
		public override Type NativeDataType { get { return typeof(short); } }
	}

	[Serializable]
	public class BSubParaInt32 : ANumSubPara
	{
		public BSubParaInt32(uint id, string textId, ShowTypes showType, string unit, int min, int max, int def) : base(id, textId, showType, unit, min, max, def) { }
		public BSubParaInt32(uint id, string textId, ShowTypes showType, int min, int max, int def) : base(id, textId, showType, "", min, max, def) { }
		public override Type NativeDataType { get { return typeof(int); } }
	}

	[Serializable]
	public class BSubParaInt64 : ANumSubPara
	{
		public BSubParaInt64(uint id, string textId, ShowTypes showType, string unit, long min, long max, long def) : base(id, textId, showType, unit, min, max, def) { }
		public BSubParaInt64(uint id, string textId, ShowTypes showType, long min, long max, long def) : base(id, textId, showType, "", min, max, def) { }
		public override Type NativeDataType { get { return typeof(long); } }
	}

	[Serializable]
	public class BSubParaUInt8 : ANumSubPara
	{
		public BSubParaUInt8(uint id, string textId, ShowTypes showType, string unit, byte min, byte max, byte def) : base(id, textId, showType, unit, min, max, def) { }
		public BSubParaUInt8(uint id, string textId, ShowTypes showType, byte min, byte max, byte def) : base(id, textId, showType, "", min, max, def) { }
		public override Type NativeDataType { get { return typeof(byte); } }
	}

	[Serializable]
	public class BSubParaUInt16 : ANumSubPara
	{
		public BSubParaUInt16(uint id, string textId, ShowTypes showType, string unit, ushort min, ushort max, ushort def) : base(id, textId, showType, unit, min, max, def) { }
		public BSubParaUInt16(uint id, string textId, ShowTypes showType, ushort min, ushort max, ushort def) : base(id, textId, showType, "", min, max, def) { }
		public override Type NativeDataType { get { return typeof(ushort); } }
	}

	[Serializable]
	public class BSubParaUInt32 : ANumSubPara
	{
		public BSubParaUInt32(uint id, string textId, ShowTypes showType, string unit, uint min, uint max, uint def) : base(id, textId, showType, unit, min, max, def) { }
		public BSubParaUInt32(uint id, string textId, ShowTypes showType, uint min, uint max, uint def) : base(id, textId, showType, "", min, max, def) { }
		public override Type NativeDataType { get { return typeof(uint); } }
	}

	[Serializable]
	public class BSubParaUInt64 : ANumSubPara
	{
		public BSubParaUInt64(uint id, string textId, ShowTypes showType, string unit, ulong min, ulong max, ulong def) : base(id, textId, showType, unit, min, max, def) { }
		public BSubParaUInt64(uint id, string textId, ShowTypes showType, ulong min, ulong max, ulong def) : base(id, textId, showType, "", min, max, def) { }
		public override Type NativeDataType { get { return typeof(ulong); } }
	}

	[Serializable]
	public class BSubParaFloat : ANumSubPara
	{
		public BSubParaFloat(uint id, string textId, string unit, double min, double max, double def) : base(id, textId, ShowTypes.none, unit, min, max, def) { }
		public override Type NativeDataType { get { return typeof(double); } }
	}

	/// <summary>A logical value, 32 bits wide like an unsigned 32 bit value.</summary>
	[Serializable]
	public class BSubParaBool : BSubParaUInt32
	{
		public BSubParaBool(uint id, string textId, bool def) : this(id, textId, false, true, def) { }
		public BSubParaBool(uint id, string textId, bool min, bool max, bool def) : base(id, textId, ShowTypes.none, min ? 1u : 0u, max ? 1u : 0u, def ? 1u : 0u) { }
		public override Type NativeDataType { get { return typeof(bool); } }
	}

	[Serializable]
	public class BSubParaString : ASubPara
	{
		private int maxStringLength;
		private string def;

		public BSubParaString(uint id, string textId, int maxStringLength, string def)
			: base(id, textId)
		{
			this.maxStringLength = maxStringLength;
			this.def = def;
		}

		public override Type NativeDataType { get { return typeof(string); } }
		public override bool IsNumerical { get { return false; } }
		public override int MaxStringLength { get { return maxStringLength; } }
		public override string DefaultAsString { get { return def; } }
	}
}
