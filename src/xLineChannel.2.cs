using System;
using Vendor.DriveServiceTool.Abstracts;
using Vendor.DriveServiceTool.Interfaces;
using Vendor.DriveServiceTool.IFrame;

namespace Vendor.DriveServiceTool.xline
{
	/// <summary>
	/// Abstract base class for all xLine channels (usb, serial, tcp/ip)
	/// </summary>
	[Serializable]
	public abstract class xLineChannel: ADmObject
	{
		/// <summary>
		/// Overridden so subclasses can derive the online state from their transport while still
		/// forwarding to the base flag.
		/// </summary>
		public override bool Online { get{ return base.Online; } set{ base.Online = value; } }

		/// <summary>
		/// Closes the channel and terminates a parameter writing or reading process.
		/// </summary>
		public abstract void Close();

		/// <summary>
		/// Sends a query frame to the drive module and waits for a response frame. Once response frame has been received
		/// the message content will be stored into a byte array. This function prevents receiving and sending messages in 
		/// parallel for a communication protocol's reliability.
		/// </summary>
		/// <param name="DataSet">Used for APARA indexing mode. Allows selecting the actual motion block.</param>
		/// <param name="id">Parameter ID</param>
		/// <param name="subId">Parameter sub ID</param>
		/// <param name="size">Maximum expected response data size. If response data size is greater a problem in buffer handling (not implemented yet) may occur.</param>
		/// <param name="ba">Beware. Recycled. Response type choice is made by byte 95. Parameters are encoded as APARA2 call add-on protocol.</param>
		/// <returns>Error code or return value of multiplexed or redirected service is stored in return.value field.</returns>
		public abstract int ReadParaStream(int DataSet, uint id, uint subId, uint size, ref byte[] ba) ;

		/// <summary>
		/// Sends one parameter value to the drive and waits for its acknowledgement; DataSet, id
		/// and subId address the parameter as in ReadParaStream.
		/// </summary>
		public abstract void WriteParaStream(int DataSet, uint id, uint subId, byte[] ba) ;

		/// <summary>
		/// Checks that the drive is still reachable over this channel.
		/// </summary>
		public abstract void Ping();
	}
}
