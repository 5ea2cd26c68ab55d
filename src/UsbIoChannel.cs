/*
 * Sends parameter read and write requests to a device over a pair of USB streams and checks the
 * framed replies. Each request is a header (start tag, service id, content length, CRC32 of the
 * content) followed by the content. The reply repeats that header and then echoes data set, id and
 * sub id. The Online setter opens both streams together and Close shuts them. ReadParaStream and
 * WriteParaStream share one retry scheme: any failure clears both streams through ResetPortStream,
 * and the second failure is thrown wrapped. Traffic counters from the base class are updated as
 * bytes move.
 */
using System;
using System.Text;
using System.IO;
using Vendor.DriveServiceTool.Abstracts;
using Vendor.DriveServiceTool.Interfaces;
using Vendor.DriveServiceTool.IFrame;

namespace Vendor.DriveServiceTool.xline
{
	[Serializable]
	public class UsbIoChannel: xLineChannel
	{
		#region xlClientServer communication protocol functions

		private const int BufSize = 65536;				//write / read buffer size
		private const uint MAGIC_NO = 2685547530;			//start tag commidity

		//Usb otmeouts init
		private const double TO_COM_WRITE_START	= 600;
		private const double TO_COM_READ_START	= 600;
		/// <summary>
		/// TIMEOUT_Read and TIMEOUT_Write add this once for each byte to be transferred on top of
		/// the start timeouts.
		/// </summary>
		private const double TO_COM_BYTE		= 0.1;

		/// <summary>
		/// Attempts per request: errorCounter reaches this value on the second failure, which is
		/// then thrown instead of retried.
		/// </summary>
		private const int ErrorRepeatCount = 2;

		/// <summary>
		/// Convert.ToInt32 rounds to nearest: 4 bytes gives 600 + 0.4 = 600, and 65536 bytes gives
		/// 600 + 6553.6 = 7154.
		/// </summary>
		public static int TIMEOUT_Read(int BytesToReceive)
		{
			return Convert.ToInt32(TO_COM_READ_START + BytesToReceive*TO_COM_BYTE);
		}

		public static int TIMEOUT_Write(int BytesToWrite)
		{
			return Convert.ToInt32(TO_COM_WRITE_START + BytesToWrite*TO_COM_BYTE);
		}

		/// <summary>
		/// Sent as a uint in the request header; a reply must carry the same value back or it is
		/// rejected as InvalidReplyData.
		/// </summary>
		private enum USBPA_ServiceId{ Info = 0, Para_Read = 1, Para_Write = 2 }
		#endregion

		/// <summary>
		/// Err enum for using within usb communication process
		/// </summary>
		public enum Errors	{ UnknownService,
								InvalidReplyData, 
								ReceiveTimeOut,
								InvalidContentSize,
								InvalidContentChecksum,
								ChannelOpenFailed,
								GeneralParaWriteError,
								GeneralParaReadError};

		private UsbInStream usbInputStream;		// MAC drivers USB read stream
		private UsbOutStream usbOutputStream;	// MAC drivers USB write stream

		public override bool Online
		{
			get
			{
				// Reflects the streams' own state, not the base flag, so it reads false whenever
				// either stream is missing or offline.
				return usbInputStream != null && usbOutputStream != null && usbInputStream.Online && usbOutputStream.Online;
			}
			set
			{
				// Nothing is opened or closed when the base flag already matches the requested
				// state.
				if (base.Online == value)
				{
					base.Online = value;
				}
				else if (value)
				{
					// Opening is skipped without an error when the parent is offline or a stream
					// is missing; the base flag then stays false.
					if (Parent != null && !Parent.Online) return;
					if (usbInputStream == null || usbOutputStream == null) return;
					BService.Instance.MessageCollection.AddLog("Opening USB channel "+this.ToString()+"...", this);
					try
					{
						usbInputStream.Online = value;
						usbOutputStream.Online = value;
					}
					catch(Exception e)
					{
						// A failure on either stream closes what was opened and leaves the base
						// flag unchanged before rethrowing as ChannelOpenFailed.
						Close();
						throw new xLineException(Errors.ChannelOpenFailed, this, e.Message);
					}
					BService.Instance.MessageCollection.AddLog("USB channel "+this.ToString()+" opened", this);
					base.Online = value;
				}
				else
				{
					// The flag is cleared first, so the base counts the channel as offline even if
					// closing the streams fails.
					base.Online = value;
					Close();
				}
			}
		}

		/// <summary>
		/// Has no streams, so setting Online to true later returns early at the stream check.
		/// </summary>
		public UsbIoChannel():this(null, null, false)
		{
		}

		public UsbIoChannel(UsbInStream usbInputStream, UsbOutStream usbOutputStream):this(usbInputStream, usbOutputStream, true)
		{
		}
		
		/// <summary>
		/// Only the base flag is set here; the streams' own Online setters are not called, so
		/// passing true does not open them.
		/// </summary>
		public UsbIoChannel(UsbInStream usbInputStream, UsbOutStream usbOutputStream, bool online)
		{
			this.usbInputStream = usbInputStream;
			this.usbOutputStream = usbOutputStream;
			base.Online = online;
		}



		public UsbInStream UsbInputStream
		{
			get{ return usbInputStream; }
		}

		public UsbOutStream UsbOutputStream
		{
			get{ return usbOutputStream; }
		}

		public override void Close()
		{
			try
			{
				// Nothing is closed when both streams are already offline; each stream closes only
				// itself if open. Errors are logged as warnings, not thrown.
				if(usbInputStream != null && usbOutputStream != null && (usbInputStream.Online || usbOutputStream.Online))
				{
					try
					{
						// The finally closes the output stream even when closing the input stream
						// throws.
						UsbInputStream.Close();
					}
					finally
					{
						UsbOutputStream.Close();
					}
					BService.Instance.MessageCollection.AddLog("USB channel "+this.ToString()+" closed", this);
				}
			}
			catch(Exception e)
			{
				BService.Instance.MessageCollection.AddWarning(e);
			}
		}

		/// <summary>
		/// Called between retry attempts: clears both streams and pauses through
		/// BService.Sleep(1000), so the next attempt starts from cleared streams; errors are only
		/// logged, so the retry still goes ahead.
		/// </summary>
		private void ResetPortStream()
		{
			try
			{
				try
				{
					UsbInputStream.Clear();
				}
				finally
				{
					UsbOutputStream.Clear();
				}
				BService.Instance.Sleep(1000);
			}
			catch(Exception e)
			{
				BService.Instance.MessageCollection.AddWarning(e);
			}
		}

		/// <summary>
		/// Returns the device's return value and replaces ba with the received data. The request
		/// content is DataSet, id, subId and size as a UInt16, so a size above 65535 makes
		/// Convert.ToUInt16 throw, which counts as a failed attempt.
		/// </summary>
		public override int ReadParaStream(int DataSet, uint id, uint subId, uint size, ref byte[] ba)
		{
			base.MonitorStart();
			int ret;
			int errorCounter = 0;
			MemoryStream packetOutBa = null;		// packet out byte array
			MemoryStream dataOutBa = null;			// data byte array
			BinaryWriter packetOutBw = null;		// packet out binary writer
			BinaryWriter dataOutBw = null;			// data binary writer
			BinaryReader binaryIn = null;			// reads binary data out of MAC drivers read stream
			BinaryWriter binaryOut = null;			// writes binary data into MAC drivers write stream
			try
			{
				while(true)
				{
					try
					{
						//Prepare env
						packetOutBa = new MemoryStream(16);
						dataOutBa = new MemoryStream(BufSize);
						packetOutBw = new BinaryWriter(packetOutBa);
						dataOutBw = new BinaryWriter(dataOutBa);
						binaryIn = new BinaryReader(UsbInputStream);
						binaryOut = new BinaryWriter(UsbOutputStream);

						//Write

						//Pack
						packetOutBw.Write(MAGIC_NO);
						packetOutBw.Write((uint)USBPA_ServiceId.Para_Read);

						dataOutBw.Write(System.BitConverter.GetBytes(DataSet), 0, System.BitConverter.GetBytes(DataSet).Length);
						dataOutBw.Write(id);
						dataOutBw.Write( subId );
						dataOutBw.Write(System.Convert.ToUInt16(size));

						// The content length of a read request is always 4 + 4 + 4 + 2 = 14 bytes,
						// and the checksum covers exactly those bytes.
						packetOutBw.Write(System.Convert.ToUInt32(dataOutBa.Length)); //Size
						packetOutBw.Write(Crc32.Build(dataOutBa.ToArray())); //Content Chksum

						//Send
						byte[] tmpBa = packetOutBa.ToArray();
						// timeOut adds the header and content estimates and is applied as the
						// write timeout just before the content is written.
						int timeOut = TIMEOUT_Write(tmpBa.Length);

						try
						{
							binaryOut.Write(tmpBa);
						}
						catch(Exception e)
						{
							throw e;
						}

						monTx += tmpBa.Length;

						tmpBa = dataOutBa.ToArray();
						timeOut += TIMEOUT_Write(tmpBa.Length);

						//Timeouts
						binaryOut.BaseStream.WriteTimeout = timeOut;

						//wr data
						binaryOut.Write(tmpBa);

						monTx += tmpBa.Length;

						//Clear input stream
						UsbInputStream.Clear();

						//clear output stream
						UsbOutputStream.FlushAll();

						// Read
						binaryIn.BaseStream.ReadTimeout = TIMEOUT_Read(sizeof(System.UInt32));

						//rd start tag
						try
						{
							// Discards 4-byte words until one equals the start tag and counts the
							// discarded bytes in monRxOut; if no tag arrives, the read timeout
							// raises an exception that counts as a failed attempt.
							while( binaryIn.ReadUInt32()!=MAGIC_NO )
							{
								monRx += sizeof(System.UInt32);
								monRxOut += sizeof(System.UInt32);
							}
							monRx += sizeof(System.UInt32);
						}
						catch(Exception e)
						{
							//Bad magic, too long timeout
							throw e;
						}

						//Service Id.
						binaryIn.BaseStream.ReadTimeout = TIMEOUT_Read(sizeof(System.UInt32));
						if(binaryIn.ReadUInt32()!=(uint)USBPA_ServiceId.Para_Read)
						{
							monRx += sizeof(System.UInt32);
							throw new xLineException(Errors.InvalidReplyData, this, USBPA_ServiceId.Para_Read.ToString()+ ", parameter " + id + "[" + subId +"]");
						}
						monRx += sizeof(System.UInt32);

						//Content size
						uint ContentSize = binaryIn.ReadUInt32();
						monRx += sizeof(System.UInt32);

						//Content chksum
						uint ContentChecksum = binaryIn.ReadUInt32();
						monRx += sizeof(System.UInt32);

						// The reply must echo the requested data set, id and sub id; any mismatch
						// fails the attempt.
						int RdDataSet = binaryIn.ReadInt32() ;
						monRx += sizeof(System.UInt32);
						int RdId	= binaryIn.ReadInt32() ;
						monRx += sizeof(System.UInt32);
						int RdSubId = binaryIn.ReadInt32() ;
						monRx += sizeof(System.UInt32);
				
						if( RdDataSet != DataSet || RdId != id || RdSubId != subId )
						{
							//missed
							throw new xLineException(Errors.InvalidReplyData, this, USBPA_ServiceId.Para_Read.ToString()+ ", parameter " + id + "[" + subId +"]");
						}

						// Convert.ToInt32 throws for values above int.MaxValue, which fails the
						// attempt like any protocol error.
						ret = Convert.ToInt32(binaryIn.ReadUInt32());
						monRx += sizeof(System.UInt32);

						int exCode = binaryIn.ReadInt32();
						monRx += sizeof(System.UInt32);
						// Called before the data is read; any exception it throws is caught below
						// and counts as a failed attempt.
						PARV_Exception(exCode, "id = " + id + ", sub id = " + subId);

						uint RetSize = binaryIn.ReadUInt32();
						monRx += sizeof(System.UInt32);

						//Data
						binaryIn.BaseStream.ReadTimeout = TIMEOUT_Read(Convert.ToInt32(RetSize));
						// The read timeout scales with the announced data length, e.g. 1000 bytes
						// allow 600 + 100 = 700.
						ba = binaryIn.ReadBytes(Convert.ToInt32(RetSize));

						monRx += Convert.ToInt32(RetSize);

						// The reply content is rebuilt from the parsed fields to check the
						// header's length and CRC32: six 4-byte fields plus the data, so 8 data
						// bytes must give a ContentSize of 32.
						MemoryStream stream = new MemoryStream(BufSize);
						BinaryWriter writerMs = new BinaryWriter(stream);
						writerMs.Write(RdDataSet);
						writerMs.Write(RdId);
						writerMs.Write(RdSubId);
						writerMs.Write(ret);
						writerMs.Write(exCode);
						writerMs.Write(RetSize);
						writerMs.Write(ba);

						monDataIn += ba.Length;

						if(ContentSize != stream.Length)
						{
							throw new xLineException(Errors.InvalidContentSize, this, USBPA_ServiceId.Para_Read.ToString()+ ", parameter " + id + "[" + subId +"]");
						}
						if(ContentChecksum != Crc32.Build(stream.ToArray()))
						{
							throw new xLineException(Errors.InvalidContentChecksum, this, USBPA_ServiceId.Para_Read.ToString()+ ", parameter " + id + "[" + subId +"]");
						}

						monTel += 1;
						// The loop is left only after every check has passed, so ret is always
						// assigned when the loop ends.
						break;
					}
					catch(Exception e)
					{
						// Any exception, including timeouts, mismatches and device errors, resets
						// the streams; on this read path the first failure is retried without a
						// warning.
						ResetPortStream();

						xLineException ex = new xLineException(Errors.GeneralParaReadError, this, String.Format(ExceptionXline.InnerParameterExceptionString, id, subId, e.Message));

						if(++errorCounter >= ErrorRepeatCount)
						{
							throw ex;
						}
					}
					finally
					{
						// Only the in-memory writers are closed; closing binaryIn or binaryOut
						// would also close the USB streams they wrap.
						if(dataOutBw != null)
						{
							dataOutBw.Close();
						}
						if(packetOutBw != null)
						{
							packetOutBw.Close();
						}
					}
				}
				return ret;
			}
			finally
			{
				// Runs after success and after the final thrown failure alike.
				base.MonitorEnd();
			}
		}

		/// <summary>
		/// The content is DataSet, id, subId and the raw bytes of ba, so a 4-byte value gives 12 +
		/// 4 = 16 bytes; the reply content is four ints and must announce a length of 16.
		/// </summary>
		public override void WriteParaStream(int DataSet, uint id, uint subId, byte[] ba)
		{
			base.MonitorStart();
			int errorCounter = 0;
			MemoryStream packetOutStream = null;	// packet out byte array
			MemoryStream dataOutStream = null;		// data byte array
			BinaryWriter packetOutWriter = null;	// packet out binary writer
			BinaryWriter dataOutWriter = null;		// data binary writer
			BinaryReader binaryOutReader = null;	// data binary reader
			BinaryReader binaryIn = null;			// reads binary data out of MAC drivers read stream
			BinaryWriter binaryOut = null;			// writes binary data into MAC drivers write stream
			try
			{
				while(true)
				{
					try
					{
						packetOutStream = new MemoryStream(16);
						dataOutStream = new MemoryStream(BufSize);
						packetOutWriter = new BinaryWriter(packetOutStream);
						dataOutWriter = new BinaryWriter(dataOutStream);
						binaryOutReader = new BinaryReader(dataOutStream);
						binaryIn = new BinaryReader(UsbInputStream);
						binaryOut = new BinaryWriter(UsbOutputStream);

						//Write
						packetOutWriter.Write(MAGIC_NO);
						packetOutWriter.Write((uint)USBPA_ServiceId.Para_Write);

						dataOutWriter.Write(System.BitConverter.GetBytes(DataSet), 0, System.BitConverter.GetBytes(DataSet).Length);
						dataOutWriter.Write(id);
						dataOutWriter.Write(subId);
						dataOutWriter.Write(ba);

						packetOutWriter.Write(System.Convert.ToUInt32(dataOutStream.Length)); //Size

						packetOutWriter.Write(Crc32.Build(dataOutStream.ToArray())); //Content Chksum

						//Send
						byte[] tmpBa = packetOutStream.ToArray();
						int timeOut = TIMEOUT_Write(tmpBa.Length);

						//wr start tag
						binaryOut.Write(tmpBa, 0, tmpBa.Length);

						monTx += tmpBa.Length;

						tmpBa = dataOutStream.ToArray();
						timeOut += TIMEOUT_Write(tmpBa.Length);

						//Timeouts
						UsbOutputStream.WriteTimeout = timeOut;

						//wr data
						binaryOut.Write(tmpBa, 0, tmpBa.Length);

						monTx += tmpBa.Length;

						//Clear input stream. only for in
						//-- protocol sequence -- read after write
						UsbInputStream.Clear();
						UsbOutputStream.FlushAll();

						monDataOut += ba.Length;

						//Receive 
						binaryIn.BaseStream.ReadTimeout = TIMEOUT_Read(sizeof(System.UInt32)) + timeOut;
						//rd start tag
						while( binaryIn.ReadUInt32()!=MAGIC_NO )
						{
							monRx += sizeof(System.UInt32);
							monRxOut += sizeof(System.UInt32);
						}
						monRx += sizeof(System.UInt32);
						binaryIn.BaseStream.ReadTimeout = TIMEOUT_Read(sizeof(System.UInt32));

						//Service Id.
						if(binaryIn.ReadUInt32()!=(uint)USBPA_ServiceId.Para_Write)
						{
							monRx += sizeof(System.UInt32);
							throw new xLineException(Errors.InvalidReplyData, this, USBPA_ServiceId.Para_Write.ToString()+ ", parameter " + id + "[" + subId +"]");
						}
						monRx += sizeof(System.UInt32);

						uint ContentSize = binaryIn.ReadUInt32();
						monRx += sizeof(System.UInt32);

						uint ContentChecksum = binaryIn.ReadUInt32();
						monRx += sizeof(System.UInt32);

						int RdDataSet = binaryIn.ReadInt32();
						monRx += sizeof(System.UInt32);
						int RdId	= binaryIn.ReadInt32();
						monRx += sizeof(System.UInt32);
						int RdSubId = binaryIn.ReadInt32();
						monRx += sizeof(System.UInt32);
						int exCode = binaryIn.ReadInt32();
						monRx += sizeof(System.UInt32);
						
						// The exception code is read before the echo check but passed to
						// PARV_Exception only once the echo matches.
						if( RdDataSet != DataSet || RdId != id || RdSubId != subId )
						{
							//missed
							throw new xLineException(Errors.InvalidReplyData, this, USBPA_ServiceId.Para_Write.ToString()+ ", parameter " + id + "[" + subId +"]");
						}

						PARV_Exception(exCode, "id = " + id + ", sub id = " + subId);

						// Rebuilds the 16-byte reply content to compare against the announced
						// length and checksum.
						MemoryStream stream = new MemoryStream(BufSize);
						BinaryWriter writerMs = new BinaryWriter(stream);

						writerMs.Write(RdDataSet);
						writerMs.Write(RdId);
						writerMs.Write(RdSubId);
						writerMs.Write(exCode);

						if(ContentSize != stream.Length)
						{
							throw new xLineException(Errors.InvalidContentSize, this, USBPA_ServiceId.Para_Write.ToString()+ ", parameter " + id + "[" + subId +"]");
						}
						if(ContentChecksum != Crc32.Build(stream.ToArray()))
						{
							throw new xLineException(Errors.InvalidContentChecksum, this, USBPA_ServiceId.Para_Write.ToString()+ ", parameter " + id + "[" + subId +"]");
						}

						monTel += 1;
						break;
					}
					catch(Exception e)
					{
						ResetPortStream();

						xLineException ex = new xLineException(Errors.GeneralParaWriteError, this, String.Format(ExceptionXline.InnerParameterExceptionString, id, subId, e.Message));

						if(++errorCounter >= ErrorRepeatCount)
						{
							// As on the read path, the last failure throws the wrapped error;
							// unlike it, the first is logged as a warning.
							throw ex;
						}
						else
						{
							BService.Instance.MessageCollection.AddWarning(ex);
						}
					}
					finally
					{
						// Closing these writers and the reader closes only the in-memory streams;
						// the USB streams stay open for the next request.
						if(packetOutWriter != null)
						{
							packetOutWriter.Close();
						}
						if(binaryOutReader != null)
						{
							binaryOutReader.Close();
						}
						if(dataOutWriter != null)
						{
							dataOutWriter.Close();
						}
					}
				}
			}
			finally
			{
				base.MonitorEnd();
			}
		}

		/// <summary>
		/// Does not touch this channel's streams; the ping goes through the static UsbIoManager
		/// call.
		/// </summary>
		public override void Ping()
		{
			UsbIoManager.UsbPing();
		}
	}
}
