// Stand-in for an xLine servo drive: holds one drive's parameter table, read from a data file, and
// answers the xLine parameter protocol on loopback only.
//   mono xline-drive.exe ADDRESS DATAFILE [USBPORT]
// listens on ADDRESS:2317 with the TCP framing of UdpChannel and, given a USB port, on
// ADDRESS:USBPORT with the USB framing of UsbChannel and UsbIoChannel (for the USBIO stand-in). Every answer is computed from the
// table and the request: identity and values from the table, the self-description (parameters
// 15 to 19) from the parameters' descriptions, stored writes, and the drive's status codes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Vendor.DriveServiceTool.Abstracts;

namespace XlineDrive
{
	enum DataTypes : byte { U8 = 1, U16, U32, I8, I16, I32, F32, BOOL, STR, CSTRP }

	class Sub
	{
		public DataTypes Type;
		public string Name, Unit, Intro = "";
		public float Min, Max, Default;
		public uint Attributes;
		public byte[] Value;

		public int Size
		{
			get
			{
				switch (Type)
				{
					case DataTypes.U8: case DataTypes.I8: return 1;
					case DataTypes.U16: case DataTypes.I16: return 2;
					case DataTypes.STR: case DataTypes.CSTRP: return (int)Max + 1;
					default: return 4;
				}
			}
		}

		public void SetValue(string text)
		{
			CultureInfo c = CultureInfo.InvariantCulture;
			switch (Type)
			{
				case DataTypes.U8: Value = new byte[] { byte.Parse(text, c) }; break;
				case DataTypes.I8: Value = new byte[] { (byte)sbyte.Parse(text, c) }; break;
				case DataTypes.U16: Value = BitConverter.GetBytes(ushort.Parse(text, c)); break;
				case DataTypes.I16: Value = BitConverter.GetBytes(short.Parse(text, c)); break;
				case DataTypes.U32: case DataTypes.BOOL: Value = BitConverter.GetBytes(uint.Parse(text, c)); break;
				case DataTypes.I32: Value = BitConverter.GetBytes(int.Parse(text, c)); break;
				case DataTypes.F32: Value = BitConverter.GetBytes(float.Parse(text, c)); break;
				default:
					Value = new byte[Size];
					Encoding.ASCII.GetBytes(text, 0, Math.Min(text.Length, Size - 1), Value, 0);
					break;
			}
		}
	}

	class Para
	{
		public uint Id, Group, Display, SaveGroups;
		public byte ReadLevel, WriteLevel;
		public bool Complex, Interactive;
		public string Name, Intro;
		public List<Sub> Subs = new List<Sub>();
	}

	class Drive
	{
		// the drive's status codes
		public const int NoError = 0x00, WriteProtected = 0x02, IndexError = 0x04, NoParaById = 0x0B;
		const int NoOneLevel = 5;
		const int MaxName = 32, MaxString = 253;
		const uint Mailbox = 23;

		public List<string> SaveGroups = new List<string>();
		public List<string> Groups = new List<string>();
		public List<Para> Paras = new List<Para>();
		List<string[]> errorTexts = new List<string[]>();
		List<string[]> records = new List<string[]>();
		uint selectedPara, selectedSubPara, selectedSub;
		Queue<string> messages = new Queue<string>();

		/// <summary>
		/// Reads the data file: "savegroups|a;b", "groups|a;b", then per parameter a line
		/// P|id|group|name|read level|write level|complex|display attributes|save group mask|interactive|description
		/// followed by its sub parameter lines
		/// S|type|name|unit|min|max|default|attributes|value
		/// A non-complex parameter has one S line whose value holds every index, separated by ';'.
		/// </summary>
		public Drive(string file)
		{
			Para para = null;
			foreach (string line in File.ReadAllLines(file))
			{
				if (line.Length == 0 || line.StartsWith("#"))
					continue;
				string[] f = line.Split('|');
				CultureInfo c = CultureInfo.InvariantCulture;
				if (f[0] == "savegroups")
					SaveGroups.AddRange(f[1].Split(';'));
				else if (f[0] == "groups")
					Groups.AddRange(f[1].Split(';'));
				else if (f[0] == "E")
					errorTexts.Add(f);
				else if (f[0] == "R")
					records.Add(f);
				else if (f[0] == "P")
				{
					para = new Para();
					para.Id = uint.Parse(f[1]);
					para.Group = uint.Parse(f[2]);
					para.Name = f[3];
					para.ReadLevel = byte.Parse(f[4]);
					para.WriteLevel = byte.Parse(f[5]);
					para.Complex = f[6] == "1";
					para.Display = uint.Parse(f[7]);
					para.SaveGroups = uint.Parse(f[8]);
					para.Interactive = f[9] == "1";
					para.Intro = f[10];
					Paras.Add(para);
				}
				else if (f[0] == "S")
				{
					string[] values = para.Complex ? new string[] { f[8] } : f[8].Split(';');
					foreach (string value in values)
					{
						Sub sub = new Sub();
						sub.Type = (DataTypes)Enum.Parse(typeof(DataTypes), f[1]);
						sub.Name = f[2];
						sub.Unit = f[3];
						sub.Min = float.Parse(f[4], c);
						sub.Max = float.Parse(f[5], c);
						sub.Default = float.Parse(f[6], c);
						sub.Attributes = uint.Parse(f[7]);
						sub.SetValue(value);
						para.Subs.Add(sub);
					}
					if (para.Id == Mailbox)
						Post(para);
				}
			}
		}

		/// <summary>The 32-bit unsigned value of a sub parameter.</summary>
		uint Number(uint id, int sub)
		{
			return BitConverter.ToUInt32(Find(id).Subs[sub].Value, 0);
		}

		/// <summary>
		/// The message mailbox (parameter 23): a written or initial message is queued, every read takes
		/// the next one, and reads "" when none is left.
		/// </summary>
		void Post(Para mailbox)
		{
			string text = Tools.ConvertByteArrayToString(mailbox.Subs[0].Value);
			if (text.Length != 0)
				messages.Enqueue(text);
			mailbox.Subs[0].SetValue(messages.Count != 0 ? messages.Peek() : "");
		}

		/// <summary>
		/// The error texts: 4101 counts the locations of the error selected by 4100, 4103 holds the
		/// cause and remedy of the location selected by 4102.
		/// </summary>
		void PageErrorTexts(Para para)
		{
			string id = Number(4100, 0).ToString();
			string location = Number(4102, 0).ToString();
			int count = 0;
			if (para.Id == 4103)
			{
				para.Subs[0].SetValue("");
				para.Subs[1].SetValue("");
			}
			foreach (string[] e in errorTexts)
			{
				if (e[1] != id)
					continue;
				count++;
				if (para.Id == 4103 && e[2] == location)
				{
					para.Subs[0].SetValue(e[3]);
					para.Subs[1].SetValue(e[4]);
				}
			}
			if (para.Id == 4101)
				para.Subs[0].SetValue(count.ToString());
		}

		/// <summary>
		/// The recorder's block (1616): 128 samples of the channel selected by 1615[0], from the block
		/// selected by 1615[1] on; samples past the record size (1614) are 0.
		/// </summary>
		void PageRecord(Para para)
		{
			string channel = Number(1615, 0).ToString();
			int first = (int)Number(1615, 1) * para.Subs.Count;
			uint size = Number(1614, 0);
			string[] record = records.Find(r => r[1] == channel);
			for (int z = 0; z < para.Subs.Count; z++)
			{
				double value = record == null || first + z >= size ? 0 :
					double.Parse(record[3], CultureInfo.InvariantCulture) + (first + z) * double.Parse(record[4], CultureInfo.InvariantCulture);
				if (record != null && record[2] == "F32")
					para.Subs[z].Value = BitConverter.GetBytes((float)value);
				else if (record != null && record[2] == "U32")
					para.Subs[z].Value = BitConverter.GetBytes((uint)value);
				else
					para.Subs[z].Value = BitConverter.GetBytes((int)value);
			}
		}

		Para Find(uint id)
		{
			foreach (Para para in Paras)
				if (para.Id == id)
					return para;
			return null;
		}

		static void WriteString(BinaryWriter w, string text, int slot)
		{
			byte[] b = new byte[slot];
			Encoding.ASCII.GetBytes(text, 0, Math.Min(text.Length, slot - 1), b, 0);
			w.Write(b);
		}

		/// <summary>Reads count sub parameters from subId on; returns the status and fills data.</summary>
		public int Read(uint id, uint subId, int count, out byte[] data)
		{
			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ms);
			data = new byte[0];
			lock (this)
			{
				switch (id)
				{
					case 19:
						w.Write((uint)Paras.Count); w.Write((uint)Groups.Count); w.Write((uint)SaveGroups.Count);
						break;
					case 18:
					case 17:
						List<string> names = id == 18 ? SaveGroups : Groups;
						if (subId >= names.Count)
							return IndexError;
						WriteString(w, names[(int)subId], MaxString);
						break;
					case 15:
						if (selectedPara >= Paras.Count)
							return IndexError;
						Para p = Paras[(int)selectedPara];
						w.Write(p.Id); w.Write((uint)p.Subs.Count);
						WriteString(w, p.Name, MaxName); WriteString(w, p.Intro, MaxString);
						w.Write(p.ReadLevel); w.Write(p.WriteLevel);
						uint attributes = 0;
						foreach (Sub s in p.Subs)
							attributes |= s.Attributes;
						w.Write(attributes); w.Write(p.Display); w.Write(p.Complex ? 1u : 0u);
						w.Write(p.Interactive ? 1u : 0u); w.Write(p.Group); w.Write(p.SaveGroups);
						break;
					case 16:
						Para sp = Find(selectedSubPara);
						if (sp == null || selectedSub >= sp.Subs.Count)
							return IndexError;
						Sub sub = sp.Subs[(int)selectedSub];
						w.Write(sp.Id); w.Write(selectedSub);
						WriteString(w, sub.Name, MaxString); WriteString(w, sub.Unit, MaxString); WriteString(w, sub.Intro, MaxString);
						w.Write((byte)sub.Type); WriteString(w, sub.Type.ToString(), MaxString);
						w.Write(sub.Attributes); w.Write(sub.Min); w.Write(sub.Max); w.Write(sub.Default);
						WriteString(w, "", MaxString); WriteString(w, "", MaxString); WriteString(w, "", MaxString);
						break;
					default:
						Para para = Find(id);
						if (para == null)
							return NoParaById;
						if (subId + count > para.Subs.Count)
							return IndexError;
						if (id == 4101 || id == 4103)
							PageErrorTexts(para);
						if (id == 1616)
							PageRecord(para);
						for (int i = 0; i < count; i++)
							w.Write(para.Subs[(int)subId + i].Value);
						if (id == Mailbox && messages.Count != 0)
						{
							messages.Dequeue();
							para.Subs[0].SetValue(messages.Count != 0 ? messages.Peek() : "");
						}
						break;
				}
			}
			data = ms.ToArray();
			return NoError;
		}

		/// <summary>Stores the payload into the sub parameters from subId on.</summary>
		public int Write(uint id, uint subId, byte[] payload)
		{
			lock (this)
			{
				if (id == 15 || id == 16)
				{
					uint value = BitConverter.ToUInt32(payload, 0);
					if (id == 15)
						selectedPara = value;
					else if (subId == 0)
						selectedSubPara = value;
					else
						selectedSub = value;
					return NoError;
				}
				Para para = Find(id);
				if (para == null)
					return NoParaById;
				if (para.WriteLevel >= NoOneLevel)
					return WriteProtected;
				int pos = 0;
				for (int i = (int)subId; pos < payload.Length; i++)
				{
					if (i >= para.Subs.Count || pos + para.Subs[i].Size > payload.Length)
						return IndexError;
					Array.Copy(payload, pos, para.Subs[i].Value, 0, para.Subs[i].Size);
					pos += para.Subs[i].Size;
				}
				if (id == Mailbox)
					Post(para);
				return NoError;
			}
		}
	}

	class Program
	{
		const uint TcpMagic = 0xA012340A;	// the USB framing's magic word is the same
		const int TcpPort = 2317;
		const int ServiceRead = 1, ServiceWrite = 2;

		static Drive drive;

		static int Main(string[] args)
		{
			if (args.Length < 2 || !IPAddress.Parse(args[0]).ToString().StartsWith("127."))
			{
				Console.Error.WriteLine("usage: xline-drive LOOPBACK-ADDRESS DATAFILE [USBPORT]");
				return 2;
			}
			drive = new Drive(args[1]);
			TcpListener tcp = new TcpListener(IPAddress.Parse(args[0]), TcpPort);
			tcp.Start();
			if (args.Length > 2)
			{
				TcpListener usb = new TcpListener(IPAddress.Parse(args[0]), int.Parse(args[2]));
				usb.Start();
				Thread u = new Thread(delegate() { Accept(usb, ServeUsb); });
				u.IsBackground = true;
				u.Start();
			}
			Console.WriteLine("xLine drive stand-in listening on {0}:{1}", args[0], TcpPort);
			Accept(tcp, ServeTcp);
			return 0;
		}

		/// <summary>The body of a read's answer, the same in both framings: count, status, length, data.</summary>
		static void AnswerRead(BinaryWriter w, uint id, uint subId, int count)
		{
			byte[] data;
			int status = drive.Read(id, subId, count, out data);
			w.Write((uint)count); w.Write(status); w.Write((uint)data.Length); w.Write(data);
		}

		static void Accept(TcpListener listener, Action<TcpClient> serve)
		{
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				Thread t = new Thread(delegate() { serve(client); });
				t.IsBackground = true;
				t.Start();
			}
		}

		/// <summary>
		/// Request: magic, service, content size, CRC-32 of the content, then the content: data set,
		/// id, sub id and for a read the count (16 bits), for a write the payload. The sender pads
		/// every request to whole 64-byte packets, so the bytes up to the next magic word are skipped.
		/// The reply has the same header before its content.
		/// </summary>
		static void ServeUsb(TcpClient client)
		{
			try
			{
				NetworkStream ns = client.GetStream();
				BinaryReader r = new BinaryReader(ns);
				uint window = 0;
				while (true)
				{
					window = (window >> 8) | ((uint)r.ReadByte() << 24);
					if (window != TcpMagic)
						continue;
					window = 0;
					int service = r.ReadInt32();
					int size = r.ReadInt32();
					uint crc = r.ReadUInt32();
					byte[] content = r.ReadBytes(size);
					if (content.Length != size || Crc32.Build(content) != crc)
						continue;
					BinaryReader c = new BinaryReader(new MemoryStream(content));
					int dataSet = c.ReadInt32();
					uint id = c.ReadUInt32();
					uint subId = c.ReadUInt32();
					MemoryStream reply = new MemoryStream();
					BinaryWriter w = new BinaryWriter(reply);
					w.Write(dataSet); w.Write(id); w.Write(subId);
					if (service == ServiceRead)
					{
						AnswerRead(w, id, subId, c.ReadUInt16());
					}
					else
						w.Write(drive.Write(id, subId, c.ReadBytes(size - 12)));
					byte[] body = reply.ToArray();
					BinaryWriter o = new BinaryWriter(ns);
					o.Write(TcpMagic); o.Write(service); o.Write(body.Length); o.Write(Crc32.Build(body)); o.Write(body);
				}
			}
			catch (IOException)
			{
			}
			finally
			{
				client.Close();
			}
		}

		/// <summary>
		/// Request: magic, service, data set, id, sub id, then for a read the count (16 bits), for a
		/// write the payload (whatever follows the header).
		/// </summary>
		static void ServeTcp(TcpClient client)
		{
			try
			{
				NetworkStream ns = client.GetStream();
				BinaryReader r = new BinaryReader(ns);
				while (true)
				{
					uint magic = r.ReadUInt32();
					int service = r.ReadInt32();
					int dataSet = r.ReadInt32();
					uint id = r.ReadUInt32();
					uint subId = r.ReadUInt32();
					MemoryStream reply = new MemoryStream();
					BinaryWriter w = new BinaryWriter(reply);
					w.Write(magic); w.Write(service); w.Write(dataSet); w.Write(id); w.Write(subId);
					if (magic != TcpMagic)
						return;
					if (service == ServiceRead)
					{
						AnswerRead(w, id, subId, r.ReadUInt16());
					}
					else if (service == ServiceWrite)
					{
						for (int wait = 0; client.Available == 0 && wait < 100; wait++)
							Thread.Sleep(1);
						byte[] payload = new byte[client.Available];
						ns.Read(payload, 0, payload.Length);
						w.Write(drive.Write(id, subId, payload));
					}
					byte[] bytes = reply.ToArray();
					ns.Write(bytes, 0, bytes.Length);
				}
			}
			catch (IOException)
			{
			}
			finally
			{
				client.Close();
			}
		}
	}
}
