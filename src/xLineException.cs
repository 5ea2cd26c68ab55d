/*
 * Wraps an error enum value, optionally with the raising object and extra text, and builds Message
 * by looking that value up in the ExceptionXline resources of this assembly, with fallback text
 * when the lookup fails.
 */
using System;
using Vendor.DriveServiceTool.Interfaces;
using Vendor.DriveServiceTool.Abstracts;

namespace Vendor.DriveServiceTool.xline
{
	[Serializable]
	public class xLineException: AException
	{
		public xLineException(Enum errorCode, string addInfo):base(errorCode, addInfo)
		{
		}
		public xLineException(Enum errorCode):base(errorCode)
		{
		}

		public xLineException(Enum errorCode, ADmObject errorInstance, string addInfo):
							base(errorCode, errorInstance, addInfo)
		{}
		public xLineException(Enum errorCode, ADmObject errorInstance) :
							base(errorCode, errorInstance)
		{}

		private ExceptionXline messages = new ExceptionXline();

		protected override System.Resources.ResourceManager ResMan
		{
			get
			{
				return new System.Resources.ResourceManager(typeof(ExceptionXline).ToString(), typeof(xLineException).Assembly);
			}
		}

		public override string Message
		{
			get
			{
				// When Error is UsbIoChannel.Errors.ReceiveTimeOut, the declaring type is
				// Vendor.DriveServiceTool.xline.UsbIoChannel; its four namespace parts match and
				// drop off, giving the key UsbIoChannel_ReceiveTimeOut.
				string[] path = Error.GetType().DeclaringType.ToString().Split(new Char[1]{'.'});
				string[] nspaces = this.GetType().Namespace.Split(new Char[1]{'.'});
				int i;

				for(i = 0; i < nspaces.Length; i++) if(path[i] != nspaces[i]) break;

				string key = "";
				for(; i < path.Length; i++) key += path[i];
				key += "_" + Error.ToString();
				try
				{
					ResMan.GetString("x");
					message = ResMan.GetString(key);
				}
				catch(Exception ex)
				{
					message = ex.ToString();
				}
				if(message == null)
				{
					message = "Message of key " + key + " not found in resource " + ResMan.BaseName;
				}
				return message;		
			}
		}
	}
}
