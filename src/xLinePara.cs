using System;
using Vendor.DriveServiceTool.Abstracts;
using Vendor.DriveServiceTool.Interfaces;
using Vendor.DriveServiceTool.IFrame;

namespace Vendor.DriveServiceTool.xline
{
	/// <summary>
	/// Parameter of an xLine device; saving a single parameter is not supported.
	/// </summary>
	[Serializable]
	public class xLinePara: APara
	{
		//
		// constructors
		//
		public xLinePara(uint id, string textId, uint readLevel, uint writeLevel, bool[] saveGroups) : base( id, textId, readLevel, writeLevel, saveGroups)
		{
		}

		public xLinePara(uint id, string textId, uint readLevel, uint writeLevel, bool[] saveGroups, IParaStream paraStream): base( id, textId, readLevel, writeLevel, saveGroups, paraStream)
		{
		}

		//
		// public features
		//

		public override void Save()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override bool HasSaveGroup
		{
			get
			{
				// Parameters with a write level above Internal never report a save group.
				if(this.WriteLevel > (uint)UserLevels.Internal)
				{
					return false;
				}
				// SaveGroups is indexed by the enum's position, so it must hold at least as many
				// entries as the enum has names.
				for(int n = 0; n < Enum.GetNames(typeof(xLineDevice.SaveGroups)).Length; n++)
				{
					if(SaveGroups[n])
					{
						// SysCalib counts only for users at global level Internal or higher, and SaveJit
						// never counts; any other set group makes the result true.
						if((xLineDevice.SaveGroups)Enum.ToObject(typeof(xLineDevice.SaveGroups), n) == xLineDevice.SaveGroups.SysCalib && BService.Instance.GlobalUserLevel < (uint)UserLevels.Internal)
						{
							continue;
						}
						else if((xLineDevice.SaveGroups)Enum.ToObject(typeof(xLineDevice.SaveGroups), n) == xLineDevice.SaveGroups.SaveJit)
						{
							continue;
						}
						else
						{
							return true;
						}
					}
				}
				return false;
			}
		}
	}
}
