// Stand-in for the drive service tool (the host program that loads the xLine module):
// the service singleton (messages, directories, project, user level), the host's exception
// base, small utilities and the OEM images (blank placeholders).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Resources;
using System.Text;
using System.Threading;
using Vendor.DriveServiceTool.Interfaces;

namespace Vendor.DriveServiceTool.Abstracts
{
	public enum MessageKinds { Log, Information, Warning, Error }

	/// <summary>One entry of the message collection.</summary>
	public class Message
	{
		public MessageKinds Kind;
		public string Text;
		public string Info;
		public string Source;

		public override string ToString()
		{
			return string.Format("{0}: {1} ({2}) [{3}]", Kind, Text, Info, Source);
		}
	}

	/// <summary>The host's message window: keeps every entry in order.</summary>
	public class MessageCollection
	{
		private List<Message> messages = new List<Message>();

		public Message[] Messages
		{
			get { lock (messages) return messages.ToArray(); }
		}

		public void Clear()
		{
			lock (messages) messages.Clear();
		}

		private void Add(MessageKinds kind, string text, string info, object source)
		{
			Message m = new Message();
			m.Kind = kind;
			m.Text = text;
			m.Info = info;
			m.Source = source == null ? "" : source.ToString();
			lock (messages) messages.Add(m);
		}

		/// <summary>An exception's message with its additional information.</summary>
		private void Add(MessageKinds kind, object error)
		{
			Exception e = error as Exception;
			IException ie = error as IException;
			Add(kind, e != null ? e.Message : error.ToString(), ie != null ? ie.AdditionalInfo : "", error.GetType().Name);
		}

		public void AddLog(object error) { Add(MessageKinds.Log, error); }
		public void AddLog(string text, object source) { Add(MessageKinds.Log, text, "", source); }
		public void AddLog(string text, string info, string source) { Add(MessageKinds.Log, text, info, source); }
		public void AddInformation(string text, object source) { Add(MessageKinds.Information, text, "", source); }
		public void AddInformation(string text, string info, string source) { Add(MessageKinds.Information, text, info, source); }
		public void AddWarning(object error) { Add(MessageKinds.Warning, error); }
		public void AddWarning(string text, object source) { Add(MessageKinds.Warning, text, "", source); }
		public void AddWarning(string text, string info, object source) { Add(MessageKinds.Warning, text, info, source); }
		public void AddError(object error) { Add(MessageKinds.Error, error); }
		public void AddError(string text, string info, string source) { Add(MessageKinds.Error, text, info, source); }
	}

	/// <summary>The host's folders.</summary>
	public class Directories
	{
		public string DirTmp;
		public string DirFirm;
		public string DirDocuments_Project;
		/// <summary>Holds the parameter view files, in the subfolders "global" and "local".</summary>
		public string DirParameterViews;
	}

	/// <summary>A wait message shown while a long step runs; here it goes to the log.</summary>
	public class WaitMessage : IWaitMessage
	{
		public void ShowMessage(string text) { BService.Instance.MessageCollection.AddLog(text, "wait message"); }
		public void Close() { }
	}

	/// <summary>The host's service singleton.</summary>
	public class BService
	{
		private static BService instance = new BService();
		private MessageCollection messageCollection = new MessageCollection();
		private Directories directories = new Directories();
		private ADmObject project = new BFolder("Project");

		public static BService Instance { get { return instance; } }
		public MessageCollection MessageCollection { get { return messageCollection; } }
		public Directories Directories { get { return directories; } }
		public ADmObject Project { get { return project; } }
		public IWaitMessage WaitMessage { get { return new WaitMessage(); } }
		public bool HaltTimers;
		public uint GlobalUserLevel;

		public void Sleep(int ms) { Thread.Sleep(ms); }

		/// <summary>Lets the host's user interface run pending events; there is none here.</summary>
		public void DoDefault() { }

		public void ShowException(Exception e, object source) { messageCollection.AddError(e); }
	}

	/// <summary>An exception whose message comes from a resource keyed by its error code.</summary>
	[Serializable]
	public abstract class AException : Exception, IException
	{
		private Enum error;
		private string additionalInfo = "";
		protected string message;

		public AException(Enum errorCode) { error = errorCode; }
		public AException(Enum errorCode, string addInfo) : this(errorCode) { additionalInfo = addInfo; }
		public AException(Enum errorCode, ADmObject errorInstance) : this(errorCode, errorInstance, "") { }
		public AException(Enum errorCode, ADmObject errorInstance, string addInfo) : this(errorCode, addInfo)
		{
			if (errorInstance != null)
				Source = errorInstance.ToString();
		}

		public Enum Error { get { return error; } }
		public string AdditionalInfo { get { return additionalInfo; } }
		protected virtual ResourceManager ResMan { get { return null; } }
	}

	public static class Tools
	{
		public static byte[] ConvertHexStringToByteArray(string hex)
		{
			byte[] data = new byte[hex.Length / 2];
			for (int i = 0; i < data.Length; i++)
				data[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
			return data;
		}

		/// <summary>ASCII text up to the first zero byte.</summary>
		public static string ConvertByteArrayToString(byte[] data)
		{
			int length = Array.IndexOf(data, (byte)0);
			return Encoding.ASCII.GetString(data, 0, length < 0 ? data.Length : length);
		}
	}

	/// <summary>Elapses the given milliseconds after its creation.</summary>
	public class TimeOutSpan
	{
		private Stopwatch watch = Stopwatch.StartNew();
		private int ms;

		public TimeOutSpan(int ms) { this.ms = ms; }
		public bool Elapsed { get { return watch.ElapsedMilliseconds >= ms; } }
	}

	/// <summary>Marks a wait that gives the processor away.</summary>
	public class PassiveWait
	{
	}

	/// <summary>Standard CRC-32 (polynomial 0x04C11DB7, reflected, initial and final value 0xFFFFFFFF).</summary>
	public static class Crc32
	{
		public static uint Build(byte[] data)
		{
			uint crc = 0xFFFFFFFF;
			foreach (byte b in data)
			{
				crc ^= b;
				for (int i = 0; i < 8; i++)
					crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
			}
			return ~crc;
		}
	}
}

namespace Vendor.DriveServiceTool.GeneralRessources
{
	public static class Tools
	{
		/// <summary>Whether the file can be written: its folder exists and it is not read-only.</summary>
		public static bool FileSaveCheck(string file, bool ask)
		{
			if (File.Exists(file))
				return (File.GetAttributes(file) & FileAttributes.ReadOnly) == 0;
			string dir = Path.GetDirectoryName(Path.GetFullPath(file));
			return Directory.Exists(dir);
		}
	}
}

namespace Vendor.DriveServiceTool.OEM_Resources
{
	/// <summary>The OEM's texts and images; the images are blank placeholders.</summary>
	public static class OEM
	{
		public static string xlineName { get { return "xLine"; } }
		public static Image xlineChannel16x16 { get { return new Bitmap(16, 16); } }
		public static Image xlineDevice16x16 { get { return new Bitmap(16, 16); } }
		public static Image xlineDevice50x60 { get { return new Bitmap(50, 60); } }
		public static Image xlineFamily400x150 { get { return new Bitmap(400, 150); } }
	}
}
