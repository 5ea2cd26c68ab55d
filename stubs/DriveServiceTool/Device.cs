// Stand-in for the drive service tool (the host program that loads the xLine module):
// the parameter device base with the host's defaults, its views, errors, tool buttons, PLC and
// device message bases.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Vendor.DriveServiceTool.Interfaces;

namespace Vendor.DriveServiceTool.Abstracts
{
	[Serializable]
	public abstract class AParaDevice : ADmObject, IParaDevice
	{
		private uint deviceType;
		private string deviceFamily;
		private double swVersion;
		private string aliasName = "";
		private List<UserLevels> checkedLevels = new List<UserLevels>();

		public AParaDevice(uint level, uint id, string deviceFamily, string deviceName, uint deviceType, double swVersion)
			: this(id, deviceFamily, deviceName, deviceType, swVersion)
		{
			AccessLevel = level;
		}

		public AParaDevice(uint id, string deviceFamily, string deviceName, uint deviceType, double swVersion)
			: base(id, deviceName)
		{
			this.deviceFamily = deviceFamily;
			this.deviceType = deviceType;
			this.swVersion = swVersion;
		}

		public uint DeviceType { get { return deviceType; } }
		public string DeviceFamily { get { return deviceFamily; } }
		public double SwVersion { get { return swVersion; } }
		public virtual string SwVersionString { get { return ""; } }
		public virtual string DeviceVendor { get { return ""; } }
		public virtual string AliasName { get { return aliasName; } set { aliasName = value; } }

		/// <summary>The channel the device hangs below.</summary>
		protected ICom com { get { return (ICom)SearchBackward(typeof(ICom)); } }

		public IParaSet[] ParaSets
		{
			get
			{
				List<IParaSet> sets = new List<IParaSet>();
				foreach (IDmObject child in Childs)
					if (child is IParaSet)
						sets.Add((IParaSet)child);
				return sets.ToArray();
			}
		}

		/// <summary>The parameter set at this position (0: the native list).</summary>
		public IParaSet this[uint index] { get { return ParaSets[index]; } }

		public virtual int SaveGroupCount { get { return 0; } }
		public virtual string[] SaveGroupText() { return new string[0]; }
		public virtual string[] SaveGroupIntroduction() { return new string[0]; }
		public virtual string[] DeviceStates { get { return new string[0]; } }
		public virtual string DeviceState { get { return ""; } }
		public virtual bool ErrorState { get { return false; } set { } }
		public virtual IDeviceError ActualError { get { return null; } }
		public virtual IDeviceError[] ErrorHistory { get { return new IDeviceError[0]; } }
		public virtual Image LargeIcon { get { return null; } }
		public virtual Image FamilyIcon { get { return null; } }
		public virtual uint[] MotorParameter { get { return new uint[0]; } }
		public virtual uint[] EncoderParameter { get { return new uint[0]; } }
		public virtual IPara[] SetCopyExclusionList { get { return new IPara[0]; } }
		public virtual void CheckDeviceName() { }
		public virtual string GetUsersUnit(string deviceUnit) { return deviceUnit; }
		public virtual bool DeviceActive { get { return false; } }

		// levels and passwords: without a device answer nothing is protected
		public virtual uint ConvertToDeviceLevel(UserLevels level) { return (uint)level; }
		public virtual UserLevels GetHighestFreeLevel() { return UserLevels.Internal; }
		public virtual bool IsLevelProtected(UserLevels level) { return false; }
		public virtual bool CheckLevelPassword(UserLevels level, string password) { return true; }
		protected virtual string GetPassWord(UserLevels level) { return ""; }

		/// <summary>Checks the password of a level; a level passed once stays checked.</summary>
		public bool LoginLevel(UserLevels level, string password)
		{
			if (!CheckLevelPassword(level, password))
				return false;
			if (!checkedLevels.Contains(level))
				checkedLevels.Add(level);
			return true;
		}

		protected bool IsDeviceLevelChecked(UserLevels level) { return checkedLevels.Contains(level); }

		public virtual bool IsControlMenuProtected() { return false; }
		public virtual bool CheckControlMenuPassword(string password) { return true; }
		public virtual bool ControlMenuAllowed { get { return true; } }
		public virtual uint ControlMenuPasswordLevel { get { return 0; } }
		public virtual bool IsParaSetProtected() { return false; }
		public virtual bool CheckParaSetPassword(string password) { return true; }
		public virtual bool IsOnlineLoaderProtected() { return false; }
		public virtual bool CheckOnlineLoaderPassword(string password) { return true; }
		public virtual uint OnlineLoaderPasswordLevel { get { return 0; } }

		// device commands
		public virtual void Blink() { }
		public virtual bool HasBlinkFunction { get { return false; } }
		public virtual bool HasOnlineLoader { get { return false; } }
		public virtual void ActivateOnlineLoader() { }
		public virtual double OnlineLoaderVersion { get { return 0; } }
		public virtual void RestartDevice() { }
		public virtual bool CanRestartDevice { get { return false; } }

		#region views
		/// <summary>The global views the host keeps for this device type.</summary>
		public TB_ParameterView[] DetermineGlobalParaViews()
		{
			return ReadViews("global");
		}

		/// <summary>The local (user's own) views the host keeps for this device type.</summary>
		public TB_ParameterView[] DetermineLocalParaViews()
		{
			return ReadViews("local");
		}

		/// <summary>
		/// Reads every &lt;device type&gt;*.xml view file in the folder of that kind below the host's
		/// view directory.
		/// </summary>
		private TB_ParameterView[] ReadViews(string kind)
		{
			List<TB_ParameterView> views = new List<TB_ParameterView>();
			string dir = BService.Instance.Directories.DirParameterViews;
			if (dir == null || !Directory.Exists(Path.Combine(dir, kind)))
				return views.ToArray();
			string[] files = Directory.GetFiles(Path.Combine(dir, kind), DeviceType + "*.xml");
			Array.Sort(files);
			foreach (string file in files)
			{
				TB_ParameterView view = new TB_ParameterView();
				view.ReadXml(file);
				views.Add(view);
			}
			return views.ToArray();
		}

		/// <summary>The desktop (windows and dialogs) of a view belongs to the host's frame; none here.</summary>
		public void DetermineDesktopPresettings(TB_ParameterView view) { }

		/// <summary>
		/// The texts, introductions and group references of a substitution list, one entry for every
		/// value from min to max; a value without a row keeps its number as text.
		/// </summary>
		public static void GetValueSubstList(TB_ParameterView.TB_DeviceRow device, string key, long min, long max,
			ref string[] values, ref string[] intro, ref Guid[] fixRefs)
		{
			int count = (int)(max - min + 1);
			values = new string[count];
			intro = new string[count];
			fixRefs = new Guid[count];
			for (int i = 0; i < count; i++)
			{
				values[i] = (min + i).ToString();
				intro[i] = "";
			}
			foreach (TB_ParameterView.TB_ValueSubstitutionRow row in device.GetTB_ValueSubstitutionRows())
			{
				if (row.Key != key || row.Value < min || row.Value > max)
					continue;
				int i = (int)(row.Value - min);
				values[i] = row.Text;
				intro[i] = row.Introduction;
				if (row.GroupReference.Length != 0)
					fixRefs[i] = new Guid(row.GroupReference);
			}
		}
		#endregion
	}

	[Serializable]
	public abstract class ADeviceError : Interfaces.IDeviceError
	{
		public abstract uint Id { get; }
		public abstract uint SubId { get; }
		public abstract string Description { get; }
		public abstract string Remedy { get; }
		public abstract uint TimeStamp { get; }
		public abstract string Info { get; }
		public abstract string Source { get; }
	}

	/// <summary>The entry of a PLC programming tool.</summary>
	[Serializable]
	public abstract class APLC : ADmObject
	{
		public APLC(string textId) : base(textId) { }
		public abstract string ExecutablePath { get; }
		public abstract string[] OptionList { get; }
	}

	/// <summary>A source of messages that devices send on their own.</summary>
	[Serializable]
	public abstract class ADeviceMessages : ADmObject
	{
		public abstract bool Connect();
		public abstract void LookUp();
	}
}

namespace Vendor.DriveServiceTool.IFrame
{
	[Serializable]
	public class AGroupToolButton : IGroupToolButton
	{
		private string text;
		private string toolTipText;

		public AGroupToolButton(Image icon, string text, string toolTipText, Guid guid, Guid groupGuid, bool textVisible)
		{
			Icon = icon;
			this.text = text;
			this.toolTipText = toolTipText;
			Guid = guid;
			GroupGuid = groupGuid;
		}

		public Image Icon { get; private set; }
		public Guid Guid { get; private set; }
		public Guid GroupGuid { get; private set; }
		public string Text { get { return text; } }
		public string ToolTipText { get { return toolTipText; } }
	}
}
