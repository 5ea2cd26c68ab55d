/*
 * Adapts a drive to the generic parameter-device framework. Almost every member reads or writes
 * sub-parameter 0 of a numbered parameter in the first child (this[0] or ParaSets[0]), so that
 * child's parameters must be loaded before these members are used. State, error, alias, unit and
 * password queries are answered live from those parameters, and resource strings and a culture
 * dictionary turn raw values into display text. Writes that make the drive act (fault reset,
 * blink, restart, firmware loader) switch off parameter change detection on the nearest ICom
 * ancestor for the write and switch it back on in a finally block. Most password and protection
 * checks catch exceptions, log them as warnings and fall back to the base class answer.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Resources;

using Vendor.DriveServiceTool.Abstracts;
using Vendor.DriveServiceTool.Interfaces;
using Vendor.DriveServiceTool.IFrame;
using Vendor.DriveServiceTool.OEM_Resources;

#pragma warning disable 1591

namespace Vendor.DriveServiceTool.xline
{
	#region xLineDevice
	[Serializable]
    public class xLineDevice : AParaDevice, IGuiParaDevice,
        IParaDevice, IDmObject, IEnumerable, ICultureDictionaryClient
	{
		#region ctors
		/// <summary>
		/// Passes the level and identity to the base class and keeps the version text locally,
		/// because the base constructor does not take it.
		/// </summary>
		public xLineDevice(uint level,uint id, string deviceFamily, string deviceName, uint deviceType, double swVersion, string swVersionString, string[] saveGroups)
			:base(level, id, deviceFamily, deviceName, deviceType, swVersion)
		{
			this.swVersionString = swVersionString;
		}
		/// <summary>
		/// Same as the constructor above, but without a level.
		/// </summary>
		public xLineDevice(uint id, string deviceFamily, string deviceName,
			uint deviceType, double swVersion, string swVersionString)
			:base(id, deviceFamily, deviceName, deviceType, swVersion)
		{
			this.swVersionString = swVersionString;
		}
        #endregion

        #region Device Infos

		public override string DeviceVendor
		{
			get
			{
				// Read live from the first child, so at least one child with a loaded vendor-name
				// parameter must exist.
				return this[0].Parameter((uint)xLineChannel.PN_xLine.PN_DV_VendorName)[0].DirectAsString;
			}
		}

		public override string SwVersionString
		{
			get
			{
				return swVersionString;
			}
		}

        private string swVersionString;

		/// <summary>
		/// Takes Length of saveGroupsText directly, so that public field must be assigned before
		/// this is read.
		/// </summary>
		public override int SaveGroupCount
		{
			get
			{
				return saveGroupsText.Length;
			}
		}

		/// <summary>
		/// Returns the field itself, so callers that change the array change the device's
		/// save-group texts.
		/// </summary>
		public override string[] SaveGroupText()
		{
			return saveGroupsText;
		}
		public override string[] SaveGroupIntroduction()
		{
			return saveGroupsIntroduction;
		}

		public string[] saveGroupsText;
		public string[] saveGroupsIntroduction;

		/// <summary>
		/// The device numbers Observer as 0 and NoOne as 5, so Fitter becomes 1 and GlobalAdmin
		/// becomes 3. Any level without a case maps to NoOne.
		/// </summary>
		public override uint ConvertToDeviceLevel(UserLevels level)
		{
			switch (level)
			{
				case UserLevels.NoOne:
					return (uint)xlineUserLevels.NoOne;
				case UserLevels.Observer:
					return (uint)xlineUserLevels.Observer;
				case UserLevels.Fitter:
					return (uint)xlineUserLevels.Fitter;
				case UserLevels.LocalAdmin:
					return (uint)xlineUserLevels.LocalAdmin;
				case UserLevels.GlobalAdmin:
					return (uint)xlineUserLevels.GlobalAdmin;
				case UserLevels.Internal:
					return (uint)xlineUserLevels.Internal;
				default:
					return (uint)xlineUserLevels.NoOne;
			}
		}

		/// <summary>
		/// These values index the IPara.SaveGroups flag arrays and are implicit from Device=0:
		/// Motor is 2, Encoder 3, SysCalib 10 and Control 12. Reordering the members changes which
		/// flags are tested.
		/// </summary>
		public enum SaveGroups:int 
		{
			Device=0,
			IO,
			Motor,
			Encoder,
			MotionProfile,
			ComCANopen,
			ComSercos,
			ComProfibusDP,
			Scope,
			Program,
			SysCalib,
			SaveJit,
			Control
		}

		/// <summary>
		/// The device-side numbering read back by HarmonizeLevel. NoOne is last, at 5.
		/// </summary>
		private enum xlineUserLevels : uint
		{
			Observer = 0,
			Fitter,
			LocalAdmin,
			GlobalAdmin,
			Internal,
			NoOne
		}

		/// <summary>
		/// This is the inverse of ConvertToDeviceLevel. Any device value outside 0 to 5 maps to
		/// NoOne.
		/// </summary>
		public uint HarmonizeLevel(uint xLineUserLevel)
		{
			switch (xLineUserLevel)
			{
				case (uint)xlineUserLevels.NoOne:
					return (uint)UserLevels.NoOne;
				case (uint)xlineUserLevels.Observer:
					return (uint)UserLevels.Observer;
				case (uint)xlineUserLevels.Fitter:
					return (uint)UserLevels.Fitter;
				case (uint)xlineUserLevels.LocalAdmin:
					return (uint)UserLevels.LocalAdmin;
				case (uint)xlineUserLevels.GlobalAdmin:
					return (uint)UserLevels.GlobalAdmin;
				case (uint)xlineUserLevels.Internal:
					return (uint)UserLevels.Internal;
				default:
					return (uint)UserLevels.NoOne;
			}
		}

		/// <summary>
		/// With no children the cached base alias is used. Otherwise the alias is read from the
		/// device on every get until a read happens while its parameter reports Online. After that
		/// aliasChecked stays true and the cached value is returned. A failing read logs a warning
		/// and clears the alias to "".
		/// </summary>
		public override string AliasName
		{
			get
			{
				if (ChildCount == 0)
				{
					return base.AliasName;
				}
				try
				{
					if (!aliasChecked)
					{
						if (this[0].Parameter((uint)xLineChannel.PN_xLine.PN_DV_DeviceAliasName)[0].Online)
						{
							aliasChecked = true;
						}
						base.AliasName = this[0].Parameter((uint)xLineChannel.PN_xLine.PN_DV_DeviceAliasName)[0].DirectAsString;
					}
				}
				catch (Exception ex)
				{
					BService.Instance.MessageCollection.AddWarning(ex);
					base.AliasName = "";
				}
				return base.AliasName;
			}
			// The device is written first, so if that write throws, the cached alias stays
			// unchanged.
			set
			{
				this[0].Parameter((uint)xLineChannel.PN_xLine.PN_DV_DeviceAliasName)[0].DirectAsString = value;
				base.AliasName = value;
			}
		}

		/// <summary>
		/// Cleared by the Online setter on an offline-to-online change, so the alias is fetched
		/// again after a reconnect.
		/// </summary>
		private bool aliasChecked = false;

		#endregion

		/// <summary>
		/// Numbers match the state value read from StateEnum in ControlMenuAllowed:
		/// SwitchOnDisabled is 2 and ReadyToSwitchOn is 3. The sentinel NumOfStates is also a name
		/// returned by DeviceStates.
		/// </summary>
		private enum DriveState : int
		{
			Start = 0,
			NotReadyToSwitchOn,
			SwitchOnDisabled,
			ReadyToSwitchOn,
			SwitchedOn,
			OperationEnabled,
			QuickStop,
			FaultReactionActive,
			Fault,
			NumOfStates
		}

		/// <summary>
		/// Explicit ids passed to this[0].Parameter. They are not consecutive, so each value must
		/// match the device's parameter numbering.
		/// </summary>
		private enum Parameter : uint
		{
			StateEnum = 150,
			StateBits = 151,
			StateString = 152,
			FaultReset = 153,
			ErrorStack = 31,
			ErrorStackPtr = 32,
			ActualError = 33,
			RestartDevice = 40,
			DV_Blink = 42,
			MPRO_FG_PosUnit = 284,
			MPRO_FG_PosExpo = 285,
			MPRO_FG_PosScaleFac = 286,
			MPRO_FG_SpeedUnit = 287,
			MPRO_FG_SpeedExpo = 288,
			MPRO_FG_SpeedScaleFac = 289,
			MPRO_FG_AccUnit = 290,
			MPRO_FG_AccExpo = 291,
			MPRO_FG_AccScaleFac = 292,
			MPRO_FG_TorqueUnit = 293,
			MPRO_FG_TorqueExpo = 294,
			MPRO_FG_TorqueScaleFac = 295,
			MPRO_402_PosUnitIndex = 2247,
			MPRO_402_SpeedUnitIndex = 2249,
			MPRO_402_AccUnitIndex = 2251,
			PARA_StartFirmwareLoader = 41,
			PARA_FirmwareLoaderVersion = 80,
			PARA_PSW_Level1 = 90,
			PARA_PSW_Level2 = 91,
			PARA_PSW_Level3 = 92,
			PARA_PSW_Level4 = 93,
			PARA_PSW_ParaDownloadAndSave = 94,
			PARA_PSW_ControlMenu = 95,
			PARA_PSW_OnlineLoader = 96,
			ERROR_EXP_Id = 4100,
			ERROR_EXP_LocCount = 4101,
			ERROR_EXP_Location = 4102,
			ERROR_EXP_Text = 4103
		}

		/// <summary>
		/// Names come back in declaration order and include Start and NumOfStates.
		/// </summary>
		public override string[] DeviceStates
		{
			get
			{
				return Enum.GetNames(typeof(DriveState));
			}
		}

		[NonSerialized]
		private ResourceManager res;
		/// <summary>
		/// Created lazily because res is NonSerialized, so it is null after deserialization until
		/// first use.
		/// </summary>
		private ResourceManager resourceManager
		{
			get
			{
				if (res == null)
				{
					res = new System.Resources.ResourceManager("Vendor.DriveServiceTool.xline.Resource1", this.GetType().Assembly);
				}
				return res;
			}
		}
		/// <summary>
		/// Builds a resource key from the native text, with spaces turned into underscores. For
		/// example, "Switched On" looks up "DriveStatus_Switched_On". A missing entry (null) or a
		/// lookup exception returns the native text unchanged.
		/// </summary>
		public override string DeviceState
		{
			get
			{
				string native = NativeDeviceState;
				try
				{
					string text = resourceManager.GetString(string.Format("DriveStatus_{0}", native.Replace(' ', '_')));
					if (text != null)
						return text;
				}
				catch
				{ }
				return native;
			}
		}
		/// <summary>
		/// Virtual so that a derived device can take its raw state text from another source. Only
		/// DeviceState consumes it.
		/// </summary>
		protected virtual string NativeDeviceState
		{
			get
			{
				return this[0].Parameter((uint)Parameter.StateString)[0].DirectAsString;
			}
		}

        public override bool ErrorState
        {
            get
            {
                // The double is truncated to uint and tested against bit 3 (Fault, mask 8). For
                // example, 8 or 15 gives true and 7 gives false.
                return ((uint)this[0].Parameter((uint)Parameter.StateBits)[0].DirectAsDouble & (1u << (int)StateBits.Fault))!=0;
            }
            // Setting true does nothing. Setting false writes 1 to FaultReset while change
            // detection on the ICom ancestor is off.
            set
            {
                if (!value)
                {
                    ((ADmObject.SearchBackward(typeof(ICom), this)) as ICom).ParameterChangesDetectionEnabled = false;
                    try
                    {
                        this[0].Parameter((uint)Parameter.FaultReset)[0].DirectAsDouble = 1;
                    }
                    finally
                    {
                        ((ADmObject.SearchBackward(typeof(ICom), this)) as ICom).ParameterChangesDetectionEnabled = true;
                    }
                }
            }
        }

		/// <summary>
		/// Assigned only in Translate, so error objects created before the first translation
		/// receive null.
		/// </summary>
		private ICultureDictionary cultureDictionary;

		public override IDeviceError ActualError
		{
			get 
			{
				// The actual error is built from offset 0 of the ActualError parameter's
				// sub-parameters.
				return new xLineError(this[0].Parameter((uint)Parameter.ActualError),0, cultureDictionary);
			}
		}
		public override IDeviceError[] ErrorHistory
		{
			get
			{
				// Each error record occupies as many children as xLineError.ErrorParaSubId has
				// values, and integer division drops a trailing partial record. For example, 21
				// children with 4 sub-ids give 5 errors at offsets 0, 4, 8, 12 and 16.
				int errorStackLength = (this[0].Parameter((uint)Parameter.ErrorStack)).ChildCount/Enum.GetValues(typeof(xLineError.ErrorParaSubId)).Length;
				IDeviceError[] ret = new IDeviceError[errorStackLength];
				for (int i=0;i<errorStackLength;i++)
				{
					ret[i]=new xLineError(this[0].Parameter((uint)Parameter.ErrorStack),i*Enum.GetValues(typeof(xLineError.ErrorParaSubId)).Length, cultureDictionary);
				}
				return ret;
			}
		}

		public override Image LargeIcon
		{
			get 
			{
				return OEM.xlineDevice50x60;
			}
		}

        public override Image FamilyIcon
        {
            get { return OEM.xlineFamily400x150; }
        }

        #region Singleton
		private static Image icon
		{
			get
			{
				return OEM.xlineDevice16x16;
			}
		}
		private static string name
		{
			get
			{
				return "xlineDevice";
			}
		}
		#endregion

		public override string Name
		{
			get
			{
				return name;
			}
		}
		public override Image Icon
		{
			get
			{
				return icon;
			}
		}
		/// <summary>
		/// aliasChecked is reset only when the device is offline and is being set online, and this
		/// happens before base.Online changes.
		/// </summary>
		public override bool Online
		{
			get
			{
				return base.Online;
			}
			set
			{
				if (!Online)
				{
					if (value)
					{
						aliasChecked = false;
					}
				}
				base.Online = value;
			}
		}

		#region strings

        public override uint[] MotorParameter
		{
			get
			{
				// Collects the Id of each first-child parameter flagged in the Control, Encoder or
				// Motor save group. The capacity of 300 is only a starting size.
				// ToArray(typeof(uint)) needs every Id to be a uint.
				ArrayList paras = new ArrayList(300);
				foreach (IPara para in this[0].Parameters)
				{
					if (para.SaveGroups[(int)SaveGroups.Control] ||
						para.SaveGroups[(int)SaveGroups.Encoder] ||
						para.SaveGroups[(int)SaveGroups.Motor])
					{
                        paras.Add(para.Id);
					}
				}
                return paras.ToArray(typeof(uint))as uint[];

			}
		}

        public override uint[] EncoderParameter
		{
			get
			{
				// Uses the same Control, Encoder and Motor save-group test as MotorParameter and
				// returns ids in parameter enumeration order.
				ArrayList paras = new ArrayList(300);
				foreach (IPara para in this[0].Parameters)
				{
					if (para.SaveGroups[(int)SaveGroups.Control] ||
						para.SaveGroups[(int)SaveGroups.Encoder] ||
						para.SaveGroups[(int)SaveGroups.Motor])
					{
                        paras.Add(para.Id);
					}
				}
                return paras.ToArray(typeof(uint)) as uint[];
			}
		}

		#endregion

		#region paraSet related
		/// <summary>
		/// Reads the alias straight from the device and ignores the aliasChecked cache used by
		/// AliasName.
		/// </summary>
		public override void CheckDeviceName()
		{
			base.AliasName = this[0].Parameter((uint)xLineChannel.PN_xLine.PN_DV_DeviceAliasName)[0].DirectAsString;
		}
		#region unit functions
		public struct ExponentText
		{
			public int Exponent;
			public string Text;
			public string ShortText;

			public ExponentText(int expo, string text, string shorttext)
			{
				Exponent = expo;
				Text = text;
				ShortText = shorttext;
			}
		}

		/// <summary>
		/// MakePrefix searches this table linearly. Exponents not listed here, such as 1, 2 or -4,
		/// fall through to the "(E…)" form.
		/// </summary>
		private static ExponentText[] ExpoText = new ExponentText[]
		{
			new ExponentText(18, "exa", "E"),
			new ExponentText(15, "peta", "P"),
			new ExponentText(12, "terra", "T"),
			new ExponentText(9, "giga", "G"),
			new ExponentText(6, "mega", "M"),
			new ExponentText(3, "kilo", "k"),
			new ExponentText(-1, "deci", "d"),
			new ExponentText(-2, "centi", "c"),
			new ExponentText(-3, "milli", "m"),
			new ExponentText(-6, "micro", "µ"),
			new ExponentText(-9, "nano", "n"),
			new ExponentText(-12, "pico", "p"),
			new ExponentText(-15, "femto", "f"),
			new ExponentText(-18, "atto", "a")
		};

		/// <summary>
		/// Placeholder tokens looked for inside device unit strings by GetUsersUnit.
		/// </summary>
		public static string Unit_Position_Key = "POS";
		public static string Unit_Speed_Key = "SPEED";
		public static string Unit_Acceleration_Key = "ACC";
		public static string Unit_Torque_Key = "TORQUE";

		/// <summary>
		/// An exponent of 0 gives no prefix. A listed exponent gives its short symbol, so -3 gives
		/// "m". Anything else gives "(E4)" for 4.
		/// </summary>
		private string MakePrefix(int Expo)
		{
			if (Expo == 0)
				return "";
			foreach (ExponentText et in ExpoText)
			{
				if (et.Exponent == Expo)
					return et.ShortText;
			}
			return string.Format("(E{0})", Expo);
		}
		/// <summary>
		/// Counts consecutive failed conversions in GetUsersUnit and is reset whenever a conversion
		/// changes the string.
		/// </summary>
		int exCounter = 0;
		/// <summary>
		/// Only the first token found, checked in the order POS, SPEED, ACC and TORQUE, is
		/// replaced, at every place it occurs. An exponent of 0 uses the unit text alone; otherwise
		/// the prefix goes in front. For example, "POS/s" with PosExpo -3 and PosUnit "m" gives
		/// "mm/s". A string without any token is returned as is.
		/// </summary>
		public override string GetUsersUnit(string DeviceUnit)
		{
			string old = DeviceUnit;
			try
			{
				if (DeviceUnit.Contains(Unit_Position_Key))
				{
					if (Convert.ToInt32(this[0].Parameter((uint)Parameter.MPRO_FG_PosExpo)[0].DirectAsDouble) == 0)
						DeviceUnit = DeviceUnit.Replace(Unit_Position_Key, this[0].Parameter((uint)Parameter.MPRO_FG_PosUnit)[0].DirectAsString);
					else
						DeviceUnit = DeviceUnit.Replace(Unit_Position_Key, MakePrefix(Convert.ToInt32(this[0].Parameter((uint)Parameter.MPRO_FG_PosExpo)[0].DirectAsDouble)) + this[0].Parameter((uint)Parameter.MPRO_FG_PosUnit)[0].DirectAsString);
				}
				else if (DeviceUnit.Contains(Unit_Speed_Key))
				{
					if (Convert.ToInt32(this[0].Parameter((uint)Parameter.MPRO_FG_SpeedExpo)[0].DirectAsDouble) == 0)
						DeviceUnit = DeviceUnit.Replace(Unit_Speed_Key, this[0].Parameter((uint)Parameter.MPRO_FG_SpeedUnit)[0].DirectAsString);
					else
						DeviceUnit = DeviceUnit.Replace(Unit_Speed_Key, MakePrefix(Convert.ToInt32(this[0].Parameter((uint)Parameter.MPRO_FG_SpeedExpo)[0].DirectAsDouble)) + this[0].Parameter((uint)Parameter.MPRO_FG_SpeedUnit)[0].DirectAsString);
				}
				else if (DeviceUnit.Contains(Unit_Acceleration_Key))
				{
					if (Convert.ToInt32(this[0].Parameter((uint)Parameter.MPRO_FG_AccExpo)[0].DirectAsDouble) == 0)
						DeviceUnit = DeviceUnit.Replace(Unit_Acceleration_Key, this[0].Parameter((uint)Parameter.MPRO_FG_AccUnit)[0].DirectAsString);
					else
						DeviceUnit = DeviceUnit.Replace(Unit_Acceleration_Key, MakePrefix(Convert.ToInt32(this[0].Parameter((uint)Parameter.MPRO_FG_AccExpo)[0].DirectAsDouble)) + this[0].Parameter((uint)Parameter.MPRO_FG_AccUnit)[0].DirectAsString);
				}
				else if (DeviceUnit.Contains(Unit_Torque_Key))
				{
					if (Convert.ToInt32(this[0].Parameter((uint)Parameter.MPRO_FG_TorqueExpo)[0].DirectAsDouble) == 0)
						DeviceUnit = DeviceUnit.Replace(Unit_Torque_Key, this[0].Parameter((uint)Parameter.MPRO_FG_TorqueUnit)[0].DirectAsString);
					else
						DeviceUnit = DeviceUnit.Replace(Unit_Torque_Key, MakePrefix(Convert.ToInt32(this[0].Parameter((uint)Parameter.MPRO_FG_TorqueExpo)[0].DirectAsDouble)) + this[0].Parameter((uint)Parameter.MPRO_FG_TorqueUnit)[0].DirectAsString);
				}
				// A string that comes back unchanged does not reset the counter.
				if (old != DeviceUnit)
					exCounter = 0;
			}
			catch (Exception ex)
			{
				// Failures return the input unchanged until the sixth consecutive one, which is
				// rethrown. Later failures keep rethrowing until a successful substitution resets
				// the counter.
				if (++exCounter > 5)
					throw ex;
			}
			return DeviceUnit;
		}
		#endregion
		#endregion

		#region Level
		/// <summary>
		/// Walks down from Internal. A level counts as free if it was already unlocked
		/// (IsDeviceLevelChecked) or its device password is empty. For example, with Level4 and
		/// Level3 set but Level2 empty, the result is LocalAdmin. With no children the base answer
		/// is used, and on an exception a warning is logged and the base answer is returned.
		/// </summary>
		public override UserLevels GetHighestFreeLevel()
		{
			try
			{
				if (ChildCount == 0)
				{
					return base.GetHighestFreeLevel();
				}
				if (IsDeviceLevelChecked(UserLevels.Internal))
				{
					return UserLevels.Internal;
				}
				if (this[0].Parameter((uint)Parameter.PARA_PSW_Level4)[0].DirectAsString == "")
				{
					return UserLevels.Internal;
				}
				if (IsDeviceLevelChecked(UserLevels.GlobalAdmin))
				{
					return UserLevels.GlobalAdmin;
				}
				if (this[0].Parameter((uint)Parameter.PARA_PSW_Level3)[0].DirectAsString == "")
				{
					return UserLevels.GlobalAdmin;
				}
				if (IsDeviceLevelChecked(UserLevels.LocalAdmin))
				{
					return UserLevels.LocalAdmin;
				}
				if (this[0].Parameter((uint)Parameter.PARA_PSW_Level2)[0].DirectAsString == "")
				{
					return UserLevels.LocalAdmin;
				}
				if (IsDeviceLevelChecked(UserLevels.Fitter))
				{
					return UserLevels.Fitter;
				}
				if (this[0].Parameter((uint)Parameter.PARA_PSW_Level1)[0].DirectAsString == "")
				{
					return UserLevels.Fitter;
				}
				return UserLevels.Observer;
			}
			catch (Exception ex)
			{
				BService.Instance.MessageCollection.AddWarning(ex);
			}
			return base.GetHighestFreeLevel();
		}

		/// <summary>
		/// GetHighestFreeLevel already catches its own read errors, so the fallback here is used
		/// only if something else throws.
		/// </summary>
		public override bool IsLevelProtected(UserLevels level)
		{
			try
			{
                // (lesser) protected access levels have higher numbers
				return (int)level > (int)GetHighestFreeLevel();
			}
			catch (Exception ex)
			{
				BService.Instance.MessageCollection.AddWarning(ex);
			}
			return base.IsLevelProtected(level);
		}

		/// <summary>
		/// Compares exactly and case-sensitively with the stored password for that level, so an
		/// empty stored password accepts "". Observer is always accepted and any other level is
		/// rejected.
		/// </summary>
		public override bool CheckLevelPassword(UserLevels level, string password)
		{
			try
			{
				switch (level)
				{
					case UserLevels.Observer:
						return true;
					case UserLevels.Fitter:
						return this[0].Parameter((uint)Parameter.PARA_PSW_Level1)[0].DirectAsString == password;
					case UserLevels.LocalAdmin:
						return this[0].Parameter((uint)Parameter.PARA_PSW_Level2)[0].DirectAsString == password;
					case UserLevels.GlobalAdmin:
						return this[0].Parameter((uint)Parameter.PARA_PSW_Level3)[0].DirectAsString == password;
					case UserLevels.Internal:
						return this[0].Parameter((uint)Parameter.PARA_PSW_Level4)[0].DirectAsString == password;
					default :
						return false;
				}
			}
			catch (Exception ex)
			{
				BService.Instance.MessageCollection.AddWarning(ex);
			}
			return base.CheckLevelPassword(level, password);
		}
        #endregion

		#region IControlableParaDevice
		#region control menu

		/// <summary>
		/// Protected if the base class says so or the device's control-menu password is not empty.
		/// </summary>
		public override bool IsControlMenuProtected()
		{
			try
			{
				if (base.IsControlMenuProtected())
				{
					return true;
				}
				return this[0].Parameter((uint)Parameter.PARA_PSW_ControlMenu)[0].DirectAsString != "";
			}
			catch (Exception ex)
			{
				BService.Instance.MessageCollection.AddWarning(ex);
			}
			return base.IsControlMenuProtected();
		}

		/// <summary>
		/// An unset (empty) device password matches an empty input.
		/// </summary>
		public override bool CheckControlMenuPassword(string password)
		{
			try
			{
				return this[0].Parameter((uint)Parameter.PARA_PSW_ControlMenu)[0].DirectAsString == password;
			}
			catch (Exception ex)
			{
				BService.Instance.MessageCollection.AddWarning(ex);
			}
			return base.CheckControlMenuPassword(password);
		}

		/// <summary>
		/// The state value is converted with Convert.ToInt32, which rounds. Only SwitchOnDisabled
		/// (2) and ReadyToSwitchOn (3) allow the menu, so OperationEnabled (5) gives false. This
		/// getter has no try block, so read errors reach the caller.
		/// </summary>
		public override bool ControlMenuAllowed
		{
			get
			{
				bool controlAllowed=false;
				switch(Convert.ToInt32(this[0].Parameter((uint)Parameter.StateEnum)[0].DirectAsDouble))
				{
					case (int)DriveState.SwitchOnDisabled:
					case (int)DriveState.ReadyToSwitchOn:
						controlAllowed=true;
						break;
				}
				return controlAllowed;
			}
		}

		#endregion

		#region parameter download and save

		/// <summary>
		/// Protected if the base class says so or the download-and-save password is not empty.
		/// </summary>
		public override bool IsParaSetProtected()
		{
			try
			{
				if (base.IsParaSetProtected())
				{
					return true;
				}
				return this[0].Parameter((uint)Parameter.PARA_PSW_ParaDownloadAndSave)[0].DirectAsString != "";
			}
			catch (Exception ex)
			{
				BService.Instance.MessageCollection.AddWarning(ex);
			}
			return base.IsParaSetProtected();
		}

		/// <summary>
		/// An unset (empty) device password matches an empty input.
		/// </summary>
		public override bool CheckParaSetPassword(string password)
		{
			try
			{
				return this[0].Parameter((uint)Parameter.PARA_PSW_ParaDownloadAndSave)[0].DirectAsString == password;
			}
			catch (Exception ex)
			{
				BService.Instance.MessageCollection.AddWarning(ex);
			}
			return base.CheckParaSetPassword(password);
		}

		#endregion

		#region password

		/// <summary>
		/// Returns the stored device password for the level. Observer has none, and a level without
		/// a case yields the literal "????".
		/// </summary>
		protected override string GetPassWord(UserLevels level)
		{
			try
			{
				switch (level)
				{
					case UserLevels.Observer:
						return "";
					case UserLevels.Fitter:
						return this[0].Parameter((uint)Parameter.PARA_PSW_Level1)[0].DirectAsString;
					case UserLevels.LocalAdmin:
						return this[0].Parameter((uint)Parameter.PARA_PSW_Level2)[0].DirectAsString;
					case UserLevels.GlobalAdmin:
						return this[0].Parameter((uint)Parameter.PARA_PSW_Level3)[0].DirectAsString;
					case UserLevels.Internal:
						return this[0].Parameter((uint)Parameter.PARA_PSW_Level4)[0].DirectAsString;
					default:
						return "????";
				}
			}
			catch (Exception ex)
			{
				BService.Instance.MessageCollection.AddWarning(ex);
			}
			return base.GetPassWord(level);
		}
		#endregion
		#endregion


		#region IActor
		/// <summary>
		/// Bit positions in the StateBits word follow declaration order: Fault is 3 and MotorActiv
		/// is 8.
		/// </summary>
		enum StateBits
		{
			ReadyToSwitchOn,
			SwitchedOn,
			OperationEnabled,
			Fault,
			VoltageEnabled,
			QuickStop,
			SwitchOnDisabled,
			Bit7,
			MotorActiv,
			Warning,		
			TargetReached,	
			InternalLimitActiv,	
			SafetyHoldRequest,
			BrakeActiv,
			Bit14,
			Bit15,
			Bit16,
			Bit17,
			Bit18,
			Bit19,
			Bit20,
			Bit21, 
			Bit22, 
			Bit23, 
			Bit24, 
			Bit25, 
			Bit26, 
			Bit27, 
			Bit28, 
			Bit29, 
			Bit30, 
			Bit31
		};
		/// <summary>
		/// Shifts a single 1 to BitPos and masks it out of the 64-bit word.
		/// </summary>
		private bool Bit(ulong flagword, int BitPos)
		{
			return ((flagword & ((ulong)1 << BitPos)) != 0);
		}
		public override bool DeviceActive
		{
			get
			{
				// For example, 0x2 (SwitchedOn) or 0x100 (MotorActiv) gives true, while 0x8 (Fault
				// only) gives false.
				ulong bits = Convert.ToUInt64(this[0].Parameter((uint)Parameter.StateBits)[0].DirectAsDouble);
				return Bit(bits, (int)StateBits.MotorActiv) || Bit(bits, (int)StateBits.SwitchedOn) || Bit(bits, (int)StateBits.OperationEnabled);
			}
		}
		#endregion

		public override uint ControlMenuPasswordLevel
		{
			get
			{
				// The write level of the control-menu password parameter, that is, the level
				// needed to change it.
				return this[0].Parameter((uint)Parameter.PARA_PSW_ControlMenu).WriteLevel;
			}
		}

		#region IBlinkableDevice
		/// <summary>
		/// Writes 1 to the blink parameter while change detection is off, and switches detection
		/// back on even if the write fails.
		/// </summary>
		public override void Blink()
		{
			ICom com = (ADmObject.SearchBackward(typeof(ICom), this) as ICom);
			com.ParameterChangesDetectionEnabled = false;
			try
			{
				this.ParaSets[0].Parameter((uint)Parameter.DV_Blink)[0].DirectAsDouble = 1d;
			}
			finally
			{
				com.ParameterChangesDetectionEnabled = true;
			}
		}
		/// <summary>
		/// Available only when the lookup succeeds and returns a non-zero Id. Any exception counts
		/// as not available.
		/// </summary>
		public override bool HasBlinkFunction
		{
			get
			{
				try
				{
					return ParaSets[0].Parameter((uint)Parameter.DV_Blink).Id != 0;
				}
				catch (Exception)
				{ }
				return false;
			}
		}
		#endregion

        #region tmp nogui: IOnlineLoaderDevice
        public override bool IsOnlineLoaderProtected()
        {
            try
            {
                if (base.IsOnlineLoaderProtected())
                {
                    return true;
                }
                // Protected if the base class says so or the online-loader password is not empty.
                return this[0].Parameter((uint)Parameter.PARA_PSW_OnlineLoader)[0].DirectAsString != "";
            }
            catch (Exception ex)
            {
                BService.Instance.MessageCollection.AddWarning(ex);
            }
            return base.IsControlMenuProtected();
        }

        public override bool CheckOnlineLoaderPassword(string password)
        {
            try
            {
                // An unset (empty) device password matches an empty input.
                return this[0].Parameter((uint)Parameter.PARA_PSW_OnlineLoader)[0].DirectAsString == password;
            }
            catch (Exception ex)
            {
                BService.Instance.MessageCollection.AddWarning(ex);
            }
            return base.CheckControlMenuPassword(password);
        }

        /// <summary>
        /// Falls back to the base level if the parameter cannot be read.
        /// </summary>
        public override uint OnlineLoaderPasswordLevel
        {
            get
            {
                try
                {
                    return this[0].Parameter((uint)Parameter.PARA_PSW_OnlineLoader).WriteLevel;
                }
                catch (Exception)
                {
                }
                return base.OnlineLoaderPasswordLevel;
            }
        }

        /// <summary>
        /// Same test as HasBlinkFunction, applied to the firmware-loader start parameter.
        /// </summary>
        public override bool HasOnlineLoader
        {
            get
            {
                try
                {
                    return ParaSets[0].Parameter((uint)Parameter.PARA_StartFirmwareLoader).Id != 0;
                }
                catch (Exception)
                { }
                return false;
            }
        }

        /// <summary>
        /// Order: switch detection off, write the start trigger, then in finally mark the base
        /// communication offline and switch detection back on. A failing write is ignored, but the
        /// device is still taken offline.
        /// </summary>
        public override void ActivateOnlineLoader()
        {
            try
            {
                ICom com = (this.SearchBackward(typeof(ICom)) as ICom);
                com.ParameterChangesDetectionEnabled = false;
                this.ParaSets[0].Parameter((uint)Parameter.PARA_StartFirmwareLoader)[0].DirectAsDouble = 1d;
            }
            catch (Exception)
            {
            }
            finally
            {
                base.com.Online = false;
                ICom com = (this.SearchBackward(typeof(ICom)) as ICom);
                com.ParameterChangesDetectionEnabled = true;
            }
        }

        public override double OnlineLoaderVersion
        {
            get
            {
                return this.ParaSets[0].Parameter((uint)Parameter.PARA_FirmwareLoaderVersion)[0].DirectAsDouble;
            }
        }
        #endregion

        #region Restart
        /// <summary>
        /// Same pattern as ActivateOnlineLoader except that the connection is left online. Write
        /// failures are ignored silently.
        /// </summary>
        public override void RestartDevice()
        {
            try
            {
                ICom com = (this.SearchBackward(typeof(ICom)) as ICom);
                com.ParameterChangesDetectionEnabled = false;
                this.ParaSets[0].Parameter((uint)Parameter.RestartDevice)[0].DirectAsDouble = 1d;
            }
            catch (Exception)
            {
            }
            finally
            {
                ICom com = (this.SearchBackward(typeof(ICom)) as ICom);
                com.ParameterChangesDetectionEnabled = true;
            }
            return;
        }

        public override bool CanRestartDevice
        {
            get
            {
                return true;
            }
        }
        #endregion

        #region ICultureDictionaryClient Implementation
        /// <summary>
        /// Stores the dictionary for error objects created later, translates this object's texts,
        /// then recurses. Each child must implement ICultureDictionaryClient; otherwise the cast
        /// gives null and the call throws.
        /// </summary>
        public virtual void Translate(ICultureDictionary dictionary)
        {
            cultureDictionary = dictionary;

            translatedIntroduction = dictionary.Translate(introduction);
			translatedTextId = dictionary.Translate(textId);
            foreach (IDmObject child in Childs)
            {
                (child as ICultureDictionaryClient).Translate(dictionary);
            }
        }

        /// <summary>
        /// Each pair holds a text and a context label. Base keys and button texts come first. When
        /// online, the device is walked for error texts by writing each error id from 0 to
        /// errorId.Max and then each location below the reported count, and reading cause (sub 0)
        /// and remedy (sub 1) after each write. The reads depend on those writes, so the order must
        /// stay. Labels pad to five digits, so id 12 at location 0 gives "Error E00012-00000, cause
        /// text". Any exception ends the walk but keeps the keys already collected.
        /// </summary>
        public override KeyValuePair<string, string>[] GetTranslationKeys()
        {
            List<KeyValuePair<string, string>> keys = new List<KeyValuePair<string, string>>();
            keys.AddRange(base.GetTranslationKeys());
            foreach (IGroupToolButton button in Buttons)
            {
                keys.Add(new KeyValuePair<string, string>(button.Text, "Button text"));
                keys.Add(new KeyValuePair<string, string>(button.ToolTipText, "Button tool tip text"));
            }
            if (Online)
            {
                base.com.ParameterChangesDetectionEnabled = false;
                try
                {
                    ISubPara errorId = this[0].Parameter((uint)Parameter.ERROR_EXP_Id)[0];
                    ISubPara locationCount = this[0].Parameter((uint)Parameter.ERROR_EXP_LocCount)[0];
                    ISubPara location = this[0].Parameter((uint)Parameter.ERROR_EXP_Location)[0];
                    ISubPara causeText = this[0].Parameter((uint)Parameter.ERROR_EXP_Text)[0];
                    ISubPara remedyText = this[0].Parameter((uint)Parameter.ERROR_EXP_Text)[1];
                    int maxId = Convert.ToInt32(errorId.Max);
                    for (int id = 0; id <= maxId; id++)
                    {
                        errorId.DirectAsDouble = Convert.ToDouble(id);
                        int count = Convert.ToInt32(locationCount.DirectAsDouble);
                        for (int loc = 0; loc < count; loc++)
                        {
                            location.DirectAsDouble = Convert.ToDouble(loc);
                            keys.Add(new KeyValuePair<string, string>(causeText.DirectAsString, string.Format("Error E{0}-{1}, cause text", id.ToString("0####"), loc.ToString("0####"))));
                            keys.Add(new KeyValuePair<string, string>(remedyText.DirectAsString, string.Format("Error E{0}-{1}, remedy text", id.ToString("0####"), loc.ToString("0####"))));
                        }
                    }
                }
                catch (Exception)
                {
                    BService.Instance.MessageCollection.AddInformation("Device doesn´t support error text translation", this);
                }
                finally
                {
                    base.com.ParameterChangesDetectionEnabled = true;
                }
            }
            return keys.ToArray();
        }
        #endregion

        #region copy exclusion
        /// <summary>
        /// At GlobalUserLevel Internal or above nothing is excluded. Otherwise ids 1004 to 1179
        /// that resolve are excluded, plus every parameter flagged SysCalib. A parameter in both
        /// sets appears twice, and ids whose lookup throws are skipped.
        /// </summary>
        public override IPara[] SetCopyExclusionList
        {
            get
            {
                if (BService.Instance.GlobalUserLevel >= (uint)UserLevels.Internal)
                {
                    return new IPara[0];
                }
                List<IPara> paras = new List<IPara>();
                for (uint id = 1004; id < 1180; id++)
                {
                    try
                    {
                        IPara para = this[0].Parameter(id);
                        if (para != null)
                            paras.Add(para);
                    }
                    catch
                    { }
                }
                foreach (IPara para in this[0].Parameters)
                {
                    if (para.SaveGroups[(int)SaveGroups.SysCalib])
                    {
                        try
                        {
                            paras.Add(para);
                        }
                        catch
                        { }
                    }
                }
                return paras.ToArray();
            }
        }
        #endregion

        #region Buttons
        /// <summary>
        /// Their Text and ToolTipText are added to the translation keys. The list starts empty,
        /// never null.
        /// </summary>
        public IGroupToolButton[] Buttons
        {
            get
            {
                return buttons;
            }
            set
            {
                buttons = value;
            }
        }

        private IGroupToolButton[] buttons = new IGroupToolButton[0];
        #endregion
    }
    #endregion
}
