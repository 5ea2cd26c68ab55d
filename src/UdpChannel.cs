/*
 * Connects to a drive device over a TCP socket and exchanges binary parameter read and write
 * requests with it. Going online, through the Online setter or the constructor, pings TextId,
 * connects to TextId on Port and keeps the client and its stream as the shared connection state.
 * ReadParaStream and WriteParaStream each send one little-endian request that starts with
 * MAGIC_NO. Each then checks that the reply echoes the magic number, service, data set, id and sub
 * id before reading the status and any data. Both reconnect first when unread bytes are already
 * waiting, so a reply is not mixed with leftovers of an earlier exchange.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Net.NetworkInformation;

using Vendor.DriveServiceTool.Abstracts;
using Vendor.DriveServiceTool.Interfaces;


namespace Vendor.DriveServiceTool.xline
{
    /// <summary>
    /// The socket and stream fields are excluded from serialization, so a deserialized instance has
    /// both set to null and reports itself offline until Online is set again.
    /// </summary>
    [Serializable]
    public class UdpChannel : xLineChannel
    {
        /// <summary>
        /// Initial capacity of the request buffer and the largest data length ReadParaStream
        /// accepts in a reply; a larger length is refused as invalid reply data.
        /// </summary>
        private const int BufSize = 65025; 
        /// <summary>
        /// Sent as the first 32-bit field of every request and expected back as the first field of
        /// every reply.
        /// </summary>
        private const uint MAGIC_NO = 0xA012340A;
        /// <summary>
        /// Milliseconds used for the stream's read and write timeouts and for the timer that waits
        /// for a reply to start arriving.
        /// </summary>
        private const int TIMEOUT = 3000;
        private const int PING_TIMEOUT = 500;

        /// <summary>
        /// Codes passed to xLineException when a request or going online fails.
        /// </summary>
        public enum Errors {UnknownService, InvalidReplyData, ReceiveTimeOut, IsOffline, GoingOnlineFailed}

        /// <summary>
        /// Written as a 32-bit integer into each request (Para_Read is 1, Para_Write is 2) and
        /// compared with the service field of the reply.
        /// </summary>
        enum UPA_ServiceId {Info, Para_Read, Para_Write};
        
        [NonSerialized]
        private NetworkStream netStream;
        [NonSerialized]
        public TcpClient client;
        

        /// <summary>
        /// TCP port given to the constructor and used by every connect.
        /// </summary>
        private int Port;
        /// <summary>
        /// Cached device name; once set, DeviceInfo no longer asks the device.
        /// </summary>
        private string deviceName;

        /// <summary>
        /// Opens a new connection. It refuses when a scan was aborted and pings the address first,
        /// so an unreachable device fails before the connect. Then it connects and applies the
        /// timeouts to the stream. Online reports true only once netStream is set.
        /// </summary>
        private void open()
        {
            if (scanAborted)
                throw new Exception("Scan aborted");
            Ping();
            client = new TcpClient();
            try
            {
                client.Connect(TextId, Port);
            }
            catch
            {
                // Close skips a client without a stream, so a failed connect releases it here.
                client.Close();
                throw;
            }
            netStream = client.GetStream();
            netStream.ReadTimeout = TIMEOUT;
            netStream.WriteTimeout = TIMEOUT;
        }

        /// <summary>
        /// Tries the ping twice: a first failure reported as xLineException is retried once, and a
        /// second failure propagates to the caller.
        /// </summary>
        public override void Ping()
        {
            try
            {
                singlePing();
            }
            catch (xLineException)
            {
                singlePing();
            }
        }
        /// <summary>
        /// Sends one ICMP echo to TextId, which must parse as an IP address; a status other than
        /// Success is logged and raised as GoingOnlineFailed with the status name.
        /// </summary>
        private void singlePing()
        {
            PingReply answer;
            using (Ping ping = new Ping())
                answer = ping.Send(IPAddress.Parse(TextId));

            if (answer.Status != IPStatus.Success)
            {
                BService.Instance.MessageCollection.AddLog("Ping failed", answer.Status.ToString(), TextId);
                throw new xLineException(Errors.GoingOnlineFailed, this, answer.Status.ToString());
            }
            else
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    try
                    {
                        if (adapter.GetIPProperties().UnicastAddresses.Count != 0)
                        {
                            if (textId == adapter.GetIPProperties().UnicastAddresses[0].Address.ToString() ||
                                IPAddress.Parse(textId) == IPAddress.Parse(adapter.GetIPProperties().UnicastAddresses[0].Address.ToString()))
                            {
                                BService.Instance.MessageCollection.AddLog("Ping failed", "Local network address", TextId);
                                throw new Exception("No access to network address");
                            }
                        }
                    }
                    catch
                    {}
                }
                BService.Instance.MessageCollection.AddLog("Ping OK", this);
            }
        }

        /// <summary>
        /// Pings, then reads the device name parameter with data set -1, so a success shows that
        /// requests and replies are exchanged; the name is cached for DeviceInfo.
        /// </summary>
        public void PingCommunication()
        {
            Ping();
            byte[] dat = null;
            
            ReadParaStream(-1, (uint)PN_xLine.PN_DV_DeviceName, 0, 1, ref dat);
            char[] c = new char[dat.Length + 1];
            int i;
            // Converts bytes to characters up to the first zero byte; for the bytes 41 42 00 43
            // (hex) i stops at 2 and the name is "AB".
            for (i = 0; i < dat.Length; i++)
            {
                c[i] = Convert.ToChar(dat[i]);
                if (dat[i] == 0)
                    break;
            }
            c[dat.Length] = '\0';
            deviceName = new string(c, 0, i);
        }





        /// <summary>
        /// True only while both the client and its stream exist; setting true connects unless
        /// already connected, setting false closes.
        /// </summary>
        public override bool Online
        {
            get
            {
                return client != null && netStream != null;
            }
            set
            {
                // With an offline parent, a request to go online is ignored without error, while
                // going offline is still carried out.
                if (Parent != null)
                    if (!Parent.Online)
                        if (value)
                            return;
                if (value)
                {
                    if (!Online)
                        try
                        {
                            open();
                        }
                        catch (Exception e)
                        {
                            // Errors that already implement IException pass through unchanged;
                            // others are wrapped as GoingOnlineFailed with the full exception
                            // text.
                            if (e is IException)
                                throw e;
                            throw new xLineException(Errors.GoingOnlineFailed, this, e.ToString());
                        }
                    // The base state is updated only after open succeeded; when going offline it
                    // is updated before the socket is closed.
                    base.Online = value;
                }
                else
                {
                    base.Online = value;
                    Close();
                }
            }
        }

        /// <summary>
        /// Connects immediately, so construction fails with the same errors as going online.
        /// </summary>
        public UdpChannel(string NodeAddress, int port)
            : this(NodeAddress, port, true)
        {}

        public UdpChannel(string NodeAddress, int port, bool online)
            : base(NodeAddress)
        {
            this.Port = port;
            this.netStream = null;
            this.client = null;
            Online = online;
        }

        /// <summary>
        /// Acts only when a stream exists. It closes the client and the stream, logs the close and
        /// clears both fields, so Online turns false and a later open starts afresh.
        /// </summary>
        public override void Close()
        {
            if (netStream != null)
            {
                client.Close();
                netStream.Close();
                BService.Instance.MessageCollection.AddLog("Socket closed", this);
                netStream = null;
                client = null;
            }
        }

        /// <summary>
        /// Returns the cached device name, reading it once from the device when it is missing. The
        /// read counts only when ReadParaStream returns 1; any failure falls back to the base
        /// DeviceInfo.
        /// </summary>
        public override string DeviceInfo
        {
            get
            {
                try
                {
                    if (deviceName == null)
                    {
                        byte[] dat = null;
                        if (ReadParaStream(-1, (uint)PN_xLine.PN_DV_DeviceName, 0, 1, ref dat) == 1)
                        {
                            char[] c = new char[dat.Length + 1];
                            int i;
                            for (i = 0; i < dat.Length; i++)
                            {
                                c[i] = Convert.ToChar(dat[i]);
                                if (dat[i] == 0)
                                    break;
                            }
                            c[dat.Length] = '\0';
                            deviceName = new string(c, 0, i);
                        }
                    }
                    // A name that could not be read leaves the base DeviceInfo.
                    return deviceName != null ? deviceName : base.DeviceInfo;
                }
                catch (Exception)
                {
                    return base.DeviceInfo;
                }
            }
        }

        /// <summary>
        /// Sends one Para_Read request and returns the byte count reported by the device, placing
        /// the reply data in ba (an empty array when the reply holds none). The request is 22
        /// bytes: magic, service, data set, id and sub id as 32-bit values, then size as 16 bits,
        /// all little-endian.
        /// </summary>
        public override int ReadParaStream(int DataSet, uint id, uint subId, uint size, ref byte[] ba)
        {
            MonitorStart();
            try
            {
                
                if (!Online)
                    throw new xLineException(Errors.IsOffline, this);

                // Bytes waiting before a request is sent belong to an earlier exchange; a fresh
                // connection drops them so they are not read as this reply.
                if (netStream.DataAvailable)
                {
                    BService.Instance.MessageCollection.AddWarning("Reopen connection because of invalid data (rest of broken connection)", this);
                    Close();
                    open();
                }


                MemoryStream ms = new MemoryStream(BufSize); 
                BinaryWriter bw = new BinaryWriter(ms);

                bw.Write(MAGIC_NO); 
                bw.Write((int)UPA_ServiceId.Para_Read); 
                bw.Write(BitConverter.GetBytes(DataSet), 0, BitConverter.GetBytes(DataSet).Length);
                bw.Write(id); 
                bw.Write(subId); 
                // A size above 65535 makes Convert.ToUInt16 throw an OverflowException before
                // anything is sent.
                bw.Write(Convert.ToUInt16(size));

                byte[] data = ms.ToArray();
                netStream.Write(data, 0, data.Length);

                // The same timer object is checked by all five waits below rather than a new one
                // per field.
                TimeOutSpan tout = new TimeOutSpan(TIMEOUT);
                while (!netStream.DataAvailable)
                    if (tout.Elapsed)
                        throw new xLineException(Errors.ReceiveTimeOut, this, UPA_ServiceId.Para_Read.ToString() + ", parameter " + id + "[" + subId + "]");
                BinaryReader br = new BinaryReader(netStream);

                // The reply header echoes the request: magic, service, data set, id and sub id,
                // read as 32-bit values in this order; a read that blocks relies on the stream's
                // ReadTimeout.
                uint magic_no_answer = br.ReadUInt32(); 
                while (!netStream.DataAvailable)
                    if (tout.Elapsed)
                        throw new xLineException(Errors.ReceiveTimeOut, this, UPA_ServiceId.Para_Read.ToString() + ", parameter " + id + "[" + subId + "]");
                int service_id = br.ReadInt32(); 
                while (!netStream.DataAvailable)
                    if (tout.Elapsed)
                        throw new xLineException(Errors.ReceiveTimeOut, this, UPA_ServiceId.Para_Read.ToString() + ", parameter " + id + "[" + subId + "]");
                int dataSet = br.ReadInt32();
                while (!netStream.DataAvailable)
                    if (tout.Elapsed)
                        throw new xLineException(Errors.ReceiveTimeOut, this, UPA_ServiceId.Para_Read.ToString() + ", parameter " + id + "[" + subId + "]");
                uint id_answer = br.ReadUInt32();  
                while (!netStream.DataAvailable)
                    if (tout.Elapsed)
                        throw new xLineException(Errors.ReceiveTimeOut, this, UPA_ServiceId.Para_Read.ToString() + ", parameter " + id + "[" + subId + "]");
                uint subId_answer = br.ReadUInt32(); 
                if (magic_no_answer != MAGIC_NO ||
                    service_id != (int)UPA_ServiceId.Para_Read ||
                    dataSet != DataSet ||
                    id_answer != id ||
                    subId_answer != subId)
                    throw new xLineException(Errors.InvalidReplyData, this, UPA_ServiceId.Para_Read.ToString());
                // After the header come the byte count, a status word and the data length, read in
                // exactly this order because the stream carries no other framing.
                int byteCount = Convert.ToInt32(br.ReadUInt32()); 
               
                // The status word goes to PARV_Exception together with the parameter and sub id
                // text.
                PARV_Exception(br.ReadInt32(),  "id = " + id + ", sub id = " + subId);
                
                uint dataLen = br.ReadUInt32(); 
                // The length is checked before ReadBytes, so a reply claiming more than BufSize
                // bytes is refused rather than read.
                if (dataLen > BufSize)
                    throw new xLineException(Errors.InvalidReplyData, this, UPA_ServiceId.Para_Read.ToString());
                if (dataLen != 0)
                    ba = br.ReadBytes(Convert.ToInt32(dataLen));
                else
                    ba = new byte[0];
                
                return byteCount;
            }
            finally
            {
                MonitorEnd();
            }
        }

        /// <summary>
        /// Sends one Para_Write request: the 20-byte header of magic, service, data set, id and sub
        /// id, followed by the raw bytes of ba with no length field in front. The reply carries the
        /// same echoed header and a status word, but no data.
        /// </summary>
        public override void WriteParaStream(int DataSet, uint id, uint subId, byte[] ba)
        {
            MonitorStart();
            try
            {
                
                if (!Online)
                    throw new xLineException(Errors.IsOffline, this);

                if (netStream.DataAvailable)
                {
                    BService.Instance.MessageCollection.AddWarning("Reopen connection because of invalid data (rest of broken connection)", this);
                    Close();
                    open();
                }
                
                MemoryStream ms = new MemoryStream(BufSize);
                BinaryWriter bw = new BinaryWriter(ms);

                bw.Write(MAGIC_NO);
                bw.Write((int)UPA_ServiceId.Para_Write);
                bw.Write(DataSet);
                bw.Write(id);
                bw.Write(subId);
                bw.Write(ba);

                byte[] data = ms.ToArray();
                netStream.Write(data, 0, data.Length);

                TimeOutSpan tout = new TimeOutSpan(TIMEOUT);
                while (!netStream.DataAvailable)
                    if (tout.Elapsed)
                        throw new xLineException(Errors.ReceiveTimeOut, this, UPA_ServiceId.Para_Write.ToString() + ", parameter " + id + "[" + subId + "]");
                // Only the start of the reply is waited for here; the following reads rely on the
                // stream's ReadTimeout.
                BinaryReader br = new BinaryReader(netStream);

                uint magic_no_answer = br.ReadUInt32(); 
                int service_id = br.ReadInt32(); 
                int dataSet = br.ReadInt32();
                uint id_answer = br.ReadUInt32();  
                uint subId_answer = br.ReadUInt32(); 
                if (magic_no_answer != MAGIC_NO ||
                    service_id != (int)UPA_ServiceId.Para_Write ||
                    dataSet != DataSet ||
                    id_answer != id ||
                    subId_answer != subId)
                    throw new xLineException(Errors.InvalidReplyData, this, UPA_ServiceId.Para_Write.ToString());

                // The status is read after the header check, so a mismatched header is reported
                // before any device status.
                PARV_Exception(br.ReadInt32(), "id = " + id + ", sub id = " + subId);
            }
            finally
            {
                MonitorEnd();
            }
        }
    }
}
