/*
 * Talks to drives over a serial port, collects text messages that devices send, and builds launch
 * settings for a PLC tool from the Windows registry. UsbChannel sends framed telegrams to read or
 * write parameters: a 16-byte header (magic number, service id, content length, CRC32 of the
 * content) followed by the content. Each reply is checked field by field, and a failed exchange
 * resets the port before raising xLineException. xlineDeviceMessages buffers UDP datagrams on a
 * background callback and empties the buffer in LookUp. xlineDeviceMessagesViaParameter instead
 * polls parameter 23 through channels or devices.
 */
using System;
using System.Collections;
using System.Threading;
using System.IO.Ports;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;

using Vendor.DriveServiceTool.GeneralRessources;
using Vendor.DriveServiceTool.Abstracts;
using Vendor.DriveServiceTool.Interfaces;

namespace Vendor.DriveServiceTool.xline
{
	/// <summary>
	/// Summary description for UsbChannel.
	/// </summary>
	/// 
	[Serializable()]
	public class UsbChannel : xLineChannel
	{
		/// <summary>
		/// Error codes this channel passes to xLineException.
		/// </summary>
		public enum Errors
		{
			UnknownService,
			InvalidReplyData,
			ReceiveTimeOut,
			InvalidContentSize,
			InvalidContentChecksum,
			ChannelOpenFailed,
			GeneralParaWriteError,
			GeneralParaReadError
		}

		/// <summary>
		/// Sent as the second UInt32 of the header (Info 0, Para_Read 1, Para_Write 2); a reply
		/// must echo the same value.
		/// </summary>
		private enum USBPA_ServiceId
		{
			Info,
			Para_Read,
			Para_Write
		}

		/// <summary>
		/// Sizes the port's read and write buffers and the initial capacity of the content memory
		/// streams.
		/// </summary>
		private const int BufSize = 65536;
		/// <summary>
		/// First header word in both directions; the reply reader discards 4-byte words until it
		/// sees this value.
		/// </summary>
		private const UInt32 MAGIC_NO = 2685547530;
		// telegram header: 4 x UInt32 = 16 Byte

		private const double TO_COM_START = 3000;
		/// <summary>
		/// Extra timeout per expected byte, in milliseconds, added to TO_COM_START by TIMEOUT.
		/// </summary>
		private const double TO_COM_BYTE = 10;
		/// <summary>
		/// A failed exchange is repeated only while the incremented error counter stays below this;
		/// with 1, the first failure already throws.
		/// </summary>
		private const int ErrorRepeatCount = 1;					// send telegram x times again if error occure

		// not allowed to be greater than 64 Bytes, max endpoint of usb full speed
		// equal or less is OK
		private const int USB_BlockSize = 60;

		/// <summary>
		/// Not serialized, so a deserialized channel has no port and Online reads false until it is
		/// set again.
		/// </summary>
		[NonSerialized]
		public SerialPort port;

		Guid haltTimerGuid_ReadAccess;
		Guid haltTimerGuid_WriteAccess;

		string portName;

		/// <summary>
		/// Timeout in milliseconds for a transfer of the given size, e.g. TIMEOUT(4) = 3000 + 4 *
		/// 10 = 3040 and TIMEOUT(16) = 3160.
		/// </summary>
		public static int TIMEOUT(int BytesToReceive)
		{
			return Convert.ToInt32(TO_COM_START + (BytesToReceive * TO_COM_BYTE));
		}

		public override bool Online
		{
			get
			{
				return (port != null && port.IsOpen);
			}
			// Setting true does nothing while the parent is offline; otherwise it replaces any
			// existing port and opens a new one. Setting false clears the base flag and closes the
			// port.
			set
			{
				if (value)
				{
					// Portname: z.B. COM1:	
					if (Parent != null && Parent.Online == false)
						return; // Parent is not online

					// sicherstellen, dass nicht doppelt geöffnet wird:
					if (port != null)
					{
						try
						{
							if (port.IsOpen)
							{
								BService.Instance.MessageCollection.AddWarning("USB channel was not released", this);
								port.Close();
							}
						}
						catch (Exception) { }
						port = null;
					}
					// Fixed at 115200 baud, 8 data bits, no parity, one stop bit, with RTS and
					// XOn/XOff handshaking.
					port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);

					port.Handshake = Handshake.RequestToSendXOnXOff;
					port.ReadBufferSize = BufSize;
					port.WriteBufferSize = BufSize;
					port.ReadTimeout = 2000;
					port.WriteTimeout = 2000;
					port.Encoding = Encoding.UTF8;
					port.DtrEnable = true;	// muss für USB gesetzt sein
					port.RtsEnable = true;
					BService.Instance.MessageCollection.AddLog("Opening USB channel..." + this.ToString() + "...", this);
					try
					{
						port.Open();
					}
					catch (Exception e)
					{
						// Clearing port keeps Online false, so later calls see the channel as
						// closed.
						port = null;
						throw new xLineException(Errors.ChannelOpenFailed, this, e.Message);
					}
					BService.Instance.MessageCollection.AddLog("USB channel " + this.ToString() + " opened", this);
					base.Online = value;
					return;
				}
				// The base flag is cleared before Close. Close itself only acts while the port is
				// still open.
				base.Online = value; // sets this.Online = false;
				Close();
			}
		}


		public UsbChannel()
			: this(null, false)
		{
		}

		public UsbChannel(string PortName)
			: this(PortName, true)
		{
		}

		/// <summary>
		/// Online is assigned before the two GUIDs. Passing true opens the port immediately and can
		/// throw ChannelOpenFailed from the constructor. The parameterless form leaves portName
		/// null and the port closed.
		/// </summary>
		public UsbChannel(string PortName, bool online)
		{
			portName = PortName;
			Online = online;

			this.haltTimerGuid_ReadAccess = System.Guid.NewGuid();
			this.haltTimerGuid_WriteAccess = System.Guid.NewGuid();
		}

		/// <summary>
		/// Checks that the port to the drive is still open.
		/// </summary>
		public override void Ping()
		{
			// Raises ChannelOpenFailed with the port name instead of probing the device.
			if (!Online)
				throw new xLineException(Errors.ChannelOpenFailed, this, portName);
		}

		public override void Close()
		{
			try
			{
				// Only an open port is closed and released. A failure while closing is logged as a
				// warning, not thrown.
				if (Online)
				{
					port.Close();
                    port = null;
					BService.Instance.MessageCollection.AddLog("USB channel " + this.ToString() + " closed", this);
				}
			}
			catch (Exception e)
			{
				BService.Instance.MessageCollection.AddWarning(e);
			}
		}

		/// <summary>
		/// Returns true when nothing is pending. Otherwise it adds the unread byte count to the
		/// receive monitors, waits 100 ms, discards both buffers and returns false.
		/// </summary>
		bool FlushPortStream()
		{
			if (port.BytesToRead > 0 || port.BytesToWrite > 0)
			{
				monRx += port.BytesToRead;
				monRxOut += port.BytesToRead;
				BService.Instance.Sleep(100);
				port.DiscardInBuffer();
				port.DiscardOutBuffer();
				return false;
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// Called after a failed exchange. If stale bytes were found, it counts a telegram error
		/// and restores the 2000 ms stream timeouts that the TIMEOUT calls had changed. It always
		/// waits one second so late bytes can arrive, and it logs its own exceptions instead of
		/// throwing them.
		/// </summary>
		void ResetPortStream()
		{
			try
			{
				if (!FlushPortStream())
				{
					monTelError++;
					port.BaseStream.WriteTimeout = 2000;
					port.BaseStream.ReadTimeout = 2000;
				}
				BService.Instance.Sleep(1000);
			}
			catch (Exception e)
			{
				BService.Instance.MessageCollection.AddLog(e);
			}
		}

		/// <summary>
		/// Sends a Para_Read telegram and validates the reply. The data bytes are placed in ba, and
		/// the returned value is the byte count reported by the device, not ba.Length.
		/// </summary>
		public override int ReadParaStream(int DataSet, UInt32 id, UInt32 subId, UInt32 size, ref byte[] ba)
		{
			// Reads the contents from id/subId/dataset and returns the number of bytes stored into ba.
			int errorCounter = 0;
			int byteCount;

			MemoryStream tgHeaderOut = null;
			MemoryStream tgDataOut = null;
			BinaryWriter swHeaderOut = null;
			BinaryWriter swDataOut = null;
			BinaryReader srIn = null;
			BinaryWriter swOut = null;

			// MonitorEnd sits in the outer finally, so it runs on success and on the final throw
			// alike.
			MonitorStart();
			try
			{
			while (true)
			{
				try
				{
						// prepare outnput buffer
						tgHeaderOut = new MemoryStream(16);
						tgDataOut = new MemoryStream(BufSize);

						// prepare output writer
						swHeaderOut = new BinaryWriter(tgHeaderOut);
						swDataOut = new BinaryWriter(tgDataOut);

						// prepare original input reader
						srIn = new BinaryReader(port.BaseStream);
						swOut = new BinaryWriter(port.BaseStream);

						// construct output telegram header
						swHeaderOut.Write(MAGIC_NO);
						swHeaderOut.Write((UInt32)USBPA_ServiceId.Para_Read);

						// output content
						swDataOut.Write(BitConverter.GetBytes(DataSet), 0, BitConverter.GetBytes(DataSet).Length);
						swDataOut.Write(id);
						swDataOut.Write(subId);
						// Convert.ToUInt16 throws OverflowException for sizes above 65535, which
						// ends up as GeneralParaReadError.
						swDataOut.Write(Convert.ToUInt16(size));

						// finish header
						swHeaderOut.Write(Convert.ToUInt32(tgDataOut.Length));
						swHeaderOut.Write(Crc32.Build(tgDataOut.ToArray()));

						// create buffer view
						var buffer = tgHeaderOut.ToArray();

						// output full telegram
						swOut.BaseStream.WriteTimeout = TIMEOUT(buffer.Length);
						try
						{
							swOut.Write(buffer);
						}
						catch (Exception e)
						{
							throw e;
						}
						monTx += buffer.Length;
						buffer = tgDataOut.ToArray();
						swOut.BaseStream.WriteTimeout = TIMEOUT(buffer.Length);
						try
						{
							swOut.Write(buffer);
						}
						catch (Exception e)
						{
							throw e;
						}
						monTx += buffer.Length;
						
						try
						{
							swOut.BaseStream.Flush();
						}
						catch (Exception e)
						{
							throw e;
						}

						// receive reply
						srIn.BaseStream.ReadTimeout = TIMEOUT(4); // Timeout for MAGIC_NO
						try
						{
						// Resynchronises on the magic number; every skipped word is counted in
						// monRx and monRxOut.
						while (srIn.ReadUInt32() != MAGIC_NO)
						{
							monRx += 4;
							monRxOut += 4;
						};
						monRx += 4;
						}
						catch (Exception e)
						{
							throw e;
						}

						srIn.BaseStream.ReadTimeout = TIMEOUT(4); // Timeout for service ID
						if (srIn.ReadUInt32() != (UInt32)USBPA_ServiceId.Para_Read)
						{
							monRx += 4;
							throw new xLineException(Errors.InvalidReplyData, this,
								USBPA_ServiceId.Para_Read.ToString() + ", parameter " + id.ToString() + "[" + subId.ToString() + "]");
						}
						monRx += 4;

						UInt32 headerContentLength = srIn.ReadUInt32();		// content length (should be self size - 16)
						monRx += 4;
						UInt32 headerContentChecksum = srIn.ReadUInt32();	// content checksum
						monRx += 4;

						// Reply content: data set, id, sub id, byte count, error code, data
						// length, then the data bytes. The first three must echo the request.
						int dataSegment = srIn.ReadInt32();
						monRx += 4;
						int dataId = srIn.ReadInt32();
						monRx += 4;
						int dataSubId = srIn.ReadInt32();
						monRx += 4;
						if (dataSegment != DataSet ||
							dataId != id ||
							dataSubId != subId)
						{
							throw new xLineException(Errors.InvalidReplyData, this,
							USBPA_ServiceId.Para_Read.ToString() + ", parameter " + id.ToString() + "[" + subId.ToString() + "]");
						}

						// Kept separately from the data length and returned to the caller as the
						// result.
						byteCount = Convert.ToInt32(srIn.ReadUInt32());
						monRx += 4;

						int errorCode = srIn.ReadInt32();
						monRx += 4;
						// The device error code goes to PARV_Exception before the data bytes are
						// read.
						PARV_Exception(errorCode, "id = " + id.ToString() + ", sub id = " + subId.ToString());

						UInt32 length = srIn.ReadUInt32();
						monRx += 4;
						ba = srIn.ReadBytes(Convert.ToInt32(length));
						monRx += Convert.ToInt32(length);

						// check length and checksum with external data
						MemoryStream dataStream = new MemoryStream(BufSize);
						BinaryWriter dataWriter = new BinaryWriter(dataStream);
						dataWriter.Write(dataSegment);	// 4
						dataWriter.Write(dataId);		// 4
						dataWriter.Write(dataSubId);	// 4
						dataWriter.Write(byteCount);			// 4
						dataWriter.Write(errorCode);	// 4
						dataWriter.Write(length);		// 4
						dataWriter.Write(ba);
						monDataIn += ba.Length;

						// Length check
						if (headerContentLength != (UInt32)dataStream.Length)
						{
							throw new xLineException(Errors.InvalidContentSize, this,
								USBPA_ServiceId.Para_Read.ToString() + ", parameter " + id.ToString() + "[" + subId.ToString() + "]");
						}
						// Checksum check
						if (headerContentChecksum != Crc32.Build(dataStream.ToArray()))
						{
							throw new xLineException(Errors.InvalidContentChecksum, this,
								USBPA_ServiceId.Para_Read.ToString() + ", parameter " + id.ToString() + "[" + subId.ToString() + "]");
						}

						// Only a fully validated reply counts as a telegram and leaves the retry
						// loop.
						monTel++;
						break;
				}
				catch (Exception e)
				{
					// Any failure, including timeouts and validation errors, resets the port and
					// is wrapped as GeneralParaReadError with id, subId and the inner message.
					ResetPortStream();
					xLineException e2 = new xLineException(Errors.GeneralParaReadError, this, string.Format(ExceptionXline.InnerParameterExceptionString, id, subId, e.Message));

					//  resend telegram:
					//
					if (++errorCounter < ErrorRepeatCount)
					{
						BService.Instance.MessageCollection.AddWarning(e2);
						continue;
					}
					else
					{
						throw e2;
					}
				}
				finally
				{
					// Only the memory-stream writers are closed. srIn and swOut are left open
					// because closing a BinaryReader or BinaryWriter also closes the underlying
					// stream, which here is the port's BaseStream.
					if (swDataOut != null)
						swDataOut.Close();
					if (swHeaderOut != null)
						swHeaderOut.Close();
				}

			}
			}
			finally
			{
				MonitorEnd();
			}
			return byteCount;
		}


		/// <summary>
		/// Sends a Para_Write telegram carrying ba and validates the device's acknowledgement. The
		/// flow matches ReadParaStream, but the content is sent in blocks and the reply carries no
		/// data.
		/// </summary>
		public override void WriteParaStream(int DataSet, uint id, uint subId, byte[] ba)
		{
			int errorCounter = 0;

			MemoryStream tgHeaderOut = null;
			MemoryStream tgDataOut = null;
			BinaryWriter swHeaderOut = null;
			BinaryWriter swDataOut = null;
			BinaryReader srDataOut = null;
			BinaryReader srIn = null;
			BinaryWriter swOut = null;


			MonitorStart();
			try
			{
			while (true)
			{
				try
				{
						// prepare outnput buffer
						tgHeaderOut = new MemoryStream(16);		// xline header size
						tgDataOut = new System.IO.MemoryStream(BufSize);

						// prepare output writer
						swHeaderOut = new BinaryWriter(tgHeaderOut);
						swDataOut = new BinaryWriter(tgDataOut);

						// prepare input reader
						srDataOut = new BinaryReader(tgDataOut);
						srIn = new BinaryReader(port.BaseStream);
						swOut = new BinaryWriter(port.BaseStream);

						// construct output telegram header
						swHeaderOut.Write(MAGIC_NO);
						swHeaderOut.Write((UInt32)USBPA_ServiceId.Para_Write);

						// output content
						swDataOut.Write(BitConverter.GetBytes(DataSet), 0, BitConverter.GetBytes(DataSet).Length);
						swDataOut.Write(id);
						swDataOut.Write(subId);
						swDataOut.Write(ba);							// parameter content

						// finish header
						swHeaderOut.Write(Convert.ToUInt32(tgDataOut.Length));		// content length
						swHeaderOut.Write(Crc32.Build(tgDataOut.ToArray()));		// content checksum
						
						// write header
						var headerBuf = tgHeaderOut.ToArray();
						// The header is written and flushed on its own before any content is sent.
						swOut.Write(headerBuf, 0, headerBuf.Length);
						monTx += headerBuf.Length;
						swOut.Flush();

						// write content
						srDataOut.BaseStream.Position = 0;
						while (true)
						{
							byte[] content = srDataOut.ReadBytes(USB_BlockSize);
							if (content.Length <= 0)
								break;

							swOut.Write(content, 0, content.Length);
							monTx += content.Length;
						}

						// monDataOut counts only the parameter bytes; monTx also includes the
						// header and the 12 addressing bytes.
						monDataOut += ba.Length;

						srIn.BaseStream.ReadTimeout = TIMEOUT(4); // Timeout for MAGIC_NO
						while (srIn.ReadUInt32() != MAGIC_NO)
						{
							monRx += 4;
							monRxOut += 4;
						};
						monRx += 4;

						srIn.BaseStream.ReadTimeout = TIMEOUT(4); // Timeout for service ID
						if (srIn.ReadUInt32() != (UInt32)USBPA_ServiceId.Para_Write)
						{
							monRx += 4;
							throw new xLineException(Errors.InvalidReplyData, this,
								USBPA_ServiceId.Para_Write.ToString() + ", parameter " + id.ToString() + "[" + subId.ToString() + "]");
						}
						monRx += 4;

						UInt32 headerContentLength = srIn.ReadUInt32();		// content length (should be self size - 16)
						monRx += 4;
						UInt32 headerContentChecksum = srIn.ReadUInt32();	// content checksum
						monRx += 4;

						int dataSegment = srIn.ReadInt32();
						monRx += 4;
						int dataId = srIn.ReadInt32();
						monRx += 4;
						int dataSubId = srIn.ReadInt32();
						monRx += 4;
						// Here the error code is read before the echo check, but PARV_Exception is
						// still called only after the echo matches.
						int errorCode = srIn.ReadInt32();
						monRx += 4;
						if (dataSegment != DataSet ||
							dataId != id ||
							dataSubId != subId)
						{
							throw new xLineException(Errors.InvalidReplyData, this,
							USBPA_ServiceId.Para_Write.ToString() + ", parameter " + id.ToString() + "[" + subId.ToString() + "]");
						}

						PARV_Exception(errorCode, "id = " + id.ToString() + ", sub id = " + subId.ToString());

						// check length and checksum with external data
						MemoryStream dataStream = new MemoryStream(BufSize);
						BinaryWriter dataWriter = new BinaryWriter(dataStream);
						dataWriter.Write(dataSegment);	// 4
						dataWriter.Write(dataId);		// 4
						dataWriter.Write(dataSubId);	// 4
						dataWriter.Write(errorCode);	// 4

						// Length check
						if (headerContentLength != (UInt32)dataStream.Length)
						{
							throw new xLineException(Errors.InvalidContentSize, this,
								USBPA_ServiceId.Para_Write.ToString() + ", parameter " + id.ToString() + "[" + subId.ToString() + "]");
						}
						// Checksum check
						if (headerContentChecksum != Crc32.Build(dataStream.ToArray()))
						{
							throw new xLineException(Errors.InvalidContentChecksum, this,
								USBPA_ServiceId.Para_Write.ToString() + ", parameter " + id.ToString() + "[" + subId.ToString() + "]");
						}

						monTel++;
						break;
				}
				catch (Exception e)
				{
					ResetPortStream();
					xLineException e2 = new xLineException(Errors.GeneralParaWriteError, this, string.Format(ExceptionXline.InnerParameterExceptionString, id, subId, e.Message));

					//  resend telegram:
					//
					if (++errorCounter < ErrorRepeatCount)
					{
						BService.Instance.MessageCollection.AddWarning(e2);
						continue;
					}
					else
					{
						throw e2;
					}
				}
				finally
				{
					// srDataOut and swDataOut share tgDataOut, so both close the same memory
					// stream. The port-side reader and writer stay open.
					if (swHeaderOut != null)
						swHeaderOut.Close();

					if (srDataOut != null)
						srDataOut.Close();

					if (swDataOut != null)
						swDataOut.Close();
				}
			}
			}
			finally
			{
				MonitorEnd();
			}
		}
    }

	/***********************************************************
	*  Device message class
	* 
	*  This class is used to grab asynchron channel messages
	*  sent by the devices via UDP.
	* 
	*  They are added to the message collection.
	* 
	************************************************************/
	[Serializable()]
	public class xlineDeviceMessages : ADeviceMessages
	{
		/// <summary>
		/// Carries the client and endpoint through BeginReceive so that OnReceive can finish the
		/// receive and start the next one.
		/// </summary>
		private struct UdpState
		{
			public UdpClient client;
			public IPEndPoint endPoint;
		}

		/// <summary>
		/// Fixed local UDP port the listener binds to on all addresses.
		/// </summary>
		private const int UPA_LISTENER_PORT=1317;
		private System.Net.IPEndPoint	end;
		private	UdpClient		udp;
		private System.Collections.ArrayList	Messages = new ArrayList();
		private string ObjectName = "device message listener";

		public xlineDeviceMessages() 
		{
		}

		/// <summary>
		/// Runs on a callback thread. It decodes each datagram as ASCII, appends it under the
		/// Messages lock, then starts the next receive, so the listener keeps going only as long as
		/// each callback completes.
		/// </summary>
		void OnReceive(IAsyncResult ar)
		{
			UdpClient client = ((UdpState)(ar.AsyncState)).client;
			IPEndPoint endPoint = ((UdpState)ar.AsyncState).endPoint;

			byte [] data = client.EndReceive(ar, ref endPoint);
			// LookUp holds the lock while it logs and clears the list.
			lock (Messages)
				Messages.Add(System.Text.Encoding.ASCII.GetString (data));

			UdpState state = new UdpState ();
			state.endPoint = endPoint;
			state.client = client;
			client.BeginReceive (new AsyncCallback (OnReceive), state);
		}

		/// <summary>
		/// Binds to any address on port 1317 and starts the first receive. If binding fails, for
		/// example because the port is in use, it logs this and returns false.
		/// </summary>
		public override bool Connect()
		{
			try
			{
				end = new IPEndPoint( IPAddress.Any, UPA_LISTENER_PORT ); // IPEndPoint für UDP-Empfang bereitstellen
				udp = new UdpClient( end );  //UDP-UdpClient-Objekt für UDP-empfang instanzieren.
				UdpState state = new UdpState();
				state.endPoint = end;
				state.client = udp;
				udp.BeginReceive(new AsyncCallback(OnReceive), state);
				return true;
			}
			catch(Exception)
			{
				BService.Instance.MessageCollection.AddLog("No device listener available", "", UPA_LISTENER_PORT.ToString());
				return false;
			}
		}

		/// <summary>
		/// Drains every buffered datagram under the same lock that OnReceive uses, so no datagram
		/// is added while the list is being read and cleared.
		/// </summary>
		public override void LookUp()
		{
			lock (Messages)
			{
				foreach(string message in Messages)
				{
					//  ok, messages here:
					//	check format stf#<Ausgabetext>
					int idx=message.IndexOf("#");
					// Expects the form kind#text with '#' after at least one character. Messages
					// such as "#abc" or ones without '#' are logged whole as information.
					if ((idx) > 0)
					{
						string messageText = "";
						string messageKind = "";

						try
						{
							messageText = message.Substring(idx + 1);
							messageKind = message.Substring(0, idx);
						}
						catch (Exception)
						{}
					
	
						// Info, Warning and Error map to their own levels, FatalError is logged as
						// an error, and any other kind logs the whole message. The source given is
						// the local listener endpoint, not the sender.
						if(messageKind=="Info") BService.Instance.MessageCollection.AddInformation(messageText, ObjectName, end.ToString());
						else if(messageKind=="Warning") BService.Instance.MessageCollection.AddWarning(messageText, ObjectName, end.ToString());
						else if(messageKind=="Error") BService.Instance.MessageCollection.AddError(messageText, ObjectName, end.ToString());
						else if(messageKind=="FatalError") BService.Instance.MessageCollection.AddError(messageText, ObjectName, end.ToString());
						else BService.Instance.MessageCollection.AddInformation(message, ObjectName, end.ToString());
					}
					else BService.Instance.MessageCollection.AddInformation(message, ObjectName, end.ToString());
				}
				Messages.Clear();
			}
		}
	}

	
	[Serializable()]
	public class xlinePLC : APLC
	{
		/// <summary>
		/// Registry locations read under HKEY_LOCAL_MACHINE and HKEY_CLASSES_ROOT for the
		/// executable path and the open command.
		/// </summary>
		const string sPath="SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\CoDeSys.exe";
		const string sOpen = "projectfile\\shell\\Open\\command";

		public xlinePLC()
			:base(Resource1.NamePLC)
		{
			Introduction = Resource1.IntroPLC;
		}

		/// <summary>
		/// Returns the value of the first value name under the App Paths key. A missing key, where
		/// OpenSubKey returns null, or an empty key ends up in the catch and yields "".
		/// </summary>
		public override string ExecutablePath 
		{
			get 
			{
				try
				{
					using (RegistryKey rs = Registry.LocalMachine.OpenSubKey(sPath, false))
					{
						string key = rs.GetValueNames()[0];
						return rs.GetValue(key, "").ToString();
					}
				}
				catch (Exception)
				{
					return "";
				}
			}
		}

		/// <summary>
		/// Builds option strings from the registered open command, with %1 replaced by the current
		/// project's file path. Any failure returns an empty array.
		/// </summary>
		public override string[] OptionList
		{
			get 
			{
				try
				{
					string command="";
					using (RegistryKey rs=Registry.ClassesRoot.OpenSubKey(sOpen, false))
					{
						string key=rs.GetValueNames()[0];
						command=rs.GetValue(key,command).ToString();
					}
					string projectFile = BService.Instance.Directories.DirDocuments_Project + Path.DirectorySeparatorChar + BService.Instance.Project.TextId + ".project";
					string commandLine = command.Replace("%1", projectFile);

					// Splitting on double quotes makes quoted text and the text between quotes
					// into separate pieces; e.g. "exe" --project:"p" gives exe, " --project:", p.
					string[] pieces = commandLine.Split(new Char[] { '"' }, StringSplitOptions.RemoveEmptyEntries);
					ArrayList options=new ArrayList();
					bool first=true;
					int j=0, k=0;
					foreach(string piece in pieces)
					{
						bool notEmpty=false;
						foreach(char c in piece.ToCharArray()) if(c!=' ') notEmpty=true;
						// The first piece is always skipped, whether or not it is blank. Later
						// pieces made only of spaces are skipped as well.
						if(notEmpty==true && first==false)
						{
							// Non-blank pieces alternate: even positions are added as option text,
							// and each odd one is quoted and appended to the pending option, so
							// the example gives --project:"p" with its leading space.
							if(j++%2 != 0)
							{
								//  project file name:
								string quotedPiece = piece.Insert(0,"\"");
								quotedPiece = quotedPiece.Insert(quotedPiece.Length,"\"");

								// For the project option, a missing project file is first created
								// by copying template.project from the firm directory.
								if((options[k] as string) == " --project:")
								{
									// examine directory prefix:
									FileInfo fi = new FileInfo(piece);
									if(fi.Exists == false)
									{
										// copy from template:
										FileInfo template = new FileInfo(BService.Instance.Directories.DirFirm + Path.DirectorySeparatorChar + "template.project");
										template.CopyTo(piece);
									}
								}
								options[k]=(options[k] as string).Insert((options[k] as string).Length,quotedPiece);
								k++;
							}
							else
							{
								options.Add(piece);
							}
						}
						else first=false;
					}

					return (string[])options.ToArray(typeof(string));
				}
				catch (Exception)
				{
					return new string[0];
				}
			}
		}
	}

	[Serializable()]
	public class xlineDeviceMessagesViaParameter : ADeviceMessages
	{
		object sem = new object();

		private string ObjectName = "device message listener";
		/// <summary>
		/// Parameter read through LookupComMessages or a device's first controller to fetch one
		/// pending message.
		/// </summary>
		private const int ParaID_Messages = 23;
		/// <summary>
		/// Upper bound on messages fetched per channel or device in one LookUp pass.
		/// </summary>
		private const int MaxMessageLoopCount = 6;

		public xlineDeviceMessagesViaParameter() 
		{
		}

		public override bool Connect()
		{
            return true;
		}

		/// <summary>
		/// Polls every ICom in the project. Each online channel is asked directly first, and its
		/// first child device is used when the channel reports false. Any per-channel exception,
		/// including the plain Exception from LookupComMessages, is swallowed, so the device
		/// fallback is skipped in that case.
		/// </summary>
		public override void LookUp()
		{
			// Messages are sent to same address like parameter data, so we have to read address "MonitorMailbox" from channel
			try
			{
				ArrayList coms = new ArrayList();
				BService.Instance.Project.Search(typeof(ICom), coms);
				foreach (ICom com in coms)
				{
					if (BService.Instance.HaltTimers)
						return;

					// a message sender (srccAddress) can be on a channel or hang on a device
					// Attention: the com addresses the master, the device the slave:
					try
					{
						if (com.Online)
						{
							if (!LookupComMessages(com))
							{
								if (com.ChildCount != 0)
								{
									LookupDeviceMessages(com.Childs[0] as IParaDevice);
								}
							}
						}
					}
					catch { } // pass through, maybe a device has another adressing sceme
				}
			}
			catch { }
		}

		private bool LookupComMessages(ICom com)
		{
            // Rejects offline channels, types other than UdpChannel or UsbIoChannel, and halted
            // timers by throwing.
            if (!com.Online || (!(com is UdpChannel) && !(com is UsbIoChannel)) || BService.Instance.HaltTimers)
                throw new Exception();

            // Channels with children return false so that LookUp asks the first device instead.
            if (com.ChildCount != 0)
                return false;

			for (int i = 0; i < MaxMessageLoopCount; i++)
			{
				if (BService.Instance.HaltTimers)
					return false;
				string sMessage = null;
				try
				{
					// Parameter 23 is the name of a device message collection string variable
					// look at internal messaging device. This device has no controller specific parameter
					byte[] message_ba = null;
					// Data set -1, sub id 0, one byte requested; a string is taken only when the
					// device reports exactly one byte.
					if((com as xLineChannel).ReadParaStream(-1, ParaID_Messages, 0, 1, ref message_ba) == 1)
					    sMessage = Abstracts.Tools.ConvertByteArrayToString(message_ba);
				}
				catch
				{
					// A failed read still uses up one of the MaxMessageLoopCount attempts.
					continue; // could not read anything -> try again till retry error
				}
				// An empty result means the mailbox is empty, so the channel is finished for this
				// pass.
				if (sMessage == null || sMessage == "")
				{
					// take next channel (results have been read)
					return true;
				}
				else
				{
					//	check format stf#<Ausgabetext>
					int idx = sMessage.IndexOf("#");
					if (idx > 0)
					{
						string messageText = "";
						string messageKind = "";

						try
						{
							messageText = sMessage.Substring(idx + 1);
							messageKind = sMessage.Substring(0, idx);
						}
						catch (Exception) { }

						if (messageKind == "Info") BService.Instance.MessageCollection.AddInformation(messageText, com.ToString(), ObjectName);
						else if (messageKind == "Warning") BService.Instance.MessageCollection.AddWarning(messageText, com.ToString(), ObjectName);
						else if (messageKind == "Error") BService.Instance.MessageCollection.AddError(messageText, com.ToString(), ObjectName);
						else if (messageKind == "FatalError") BService.Instance.MessageCollection.AddError(messageText, com.ToString(), ObjectName);
						else BService.Instance.MessageCollection.AddInformation(sMessage, com.ToString(), ObjectName);
					}
					else
					{
						BService.Instance.MessageCollection.AddInformation(sMessage, com.ToString(), ObjectName);
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Reads the message parameter of the device's first controller through DirectAsString, up
		/// to MaxMessageLoopCount times, and stops early once it returns "". It also stops as soon
		/// as the device or its parent goes offline or timers are halted.
		/// </summary>
		private void LookupDeviceMessages(IParaDevice device)
		{
			if (!device.Online || !(device is xLineDevice) || BService.Instance.HaltTimers)
				return;

			IPara ctrl = device[0].Parameter(ParaID_Messages);
			if (ctrl == null)
				return; // Device has not this parameter
			// A numerical parameter 23 is not treated as a message text, so the device is skipped.
			if (ctrl[0].IsNumerical)
				return; // not a message parameter -> other controller or something else
			for (int i = 0; i < MaxMessageLoopCount; i++)
			{
				if (!device.Online || !device.Parent.Online || BService.Instance.HaltTimers)
					return;

				// Each read yields one message string, parsed with the same kind#text rules as the
				// channel path, with the device as source.
				string sMessages = ctrl[0].DirectAsString;
				if (sMessages == "")
					return;
				//	stf#<Ausgabetext>
				int idx = sMessages.IndexOf("#");
				if (idx > 0)
				{
					string messageText = "";
					string messageKind = "";

					try
					{
						messageText = sMessages.Substring(idx + 1);
						messageKind = sMessages.Substring(0, idx);
					}
					catch (Exception) { }

					if (messageKind == "Info") BService.Instance.MessageCollection.AddInformation(messageText, device.ToString(), ObjectName);
					else if (messageKind == "Warning") BService.Instance.MessageCollection.AddWarning(messageText, device.ToString(), ObjectName);
					else if (messageKind == "Error") BService.Instance.MessageCollection.AddError(messageText, device.ToString(), ObjectName);
					else if (messageKind == "FatalError") BService.Instance.MessageCollection.AddError(messageText, device.ToString(), ObjectName);
					else BService.Instance.MessageCollection.AddInformation(sMessages, device.ToString(), ObjectName);
				}
				else
				{
					BService.Instance.MessageCollection.AddInformation(sMessages, device.ToString(), ObjectName);
				}
			}
		}
	}
}
