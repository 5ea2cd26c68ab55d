/*
 * Keeps UDP channels to devices on a fixed server port and finds devices by pinging IPv4
 * addresses. A scan sends asynchronous pings for every candidate address and passes one shared
 * scanNetworkData with them. Each successful reply from a non-local address starts a background
 * worker, which opens a channel through PingOpen and creates its parameter device. The scan then
 * polls, pumping BService.Instance.DoDefault, until the shared Pings and Workers lists drain, its
 * deadline passes or AbortScan sets the flag. Its finally block cancels leftover pings and workers
 * and clears the abort flag, and Open and PingOpen refuse to run while Online is false.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.ComponentModel;
using System.Threading;
using Vendor.DriveServiceTool.Abstracts;

namespace Vendor.DriveServiceTool.xline
{
    [Serializable]
	public class UdpManager : AComManager
	{
		public const int UPA_SERVER_PORT=2317;
		public const string DefaultIP = "192.168.39.5";
		const int maxWorkerThreads = 255; //set 0 to ignore setting
		const int maxCompleteThreads = 255; //set 0 to ignore setting

		/// <summary>
		/// Set by AbortScan, possibly from another thread; the scan loops, ping handlers and
		/// workers read it and stop. NonSerialized keeps it out of serialized copies.
		/// </summary>
		[NonSerialized]
		private bool scanAborted;

		/// <summary>
		/// Addresses already handled in the current scan. Each Scan recreates it, and
		/// ping_PingCompleted locks it because that handler runs on completion threads.
		/// </summary>
		private List<IPAddress> foundIps;

        public UdpManager()
            : this(true)
        { }

        public UdpManager(bool online)
            : base("TCP/IP")
        {
            pingOpenTimeout = 500;
            // base.Online is forced false before the Online setter runs, so the setter sees an
            // offline state and logs the allocation when online is true.
            base.Online = false;
            Online = online;
            ParentOnlineDepended = false;
        }


		private int pingOpenTimeout;

		/// <summary>
		/// Turning on logs only on an offline-to-online change. Turning off calls Close first, so
		/// Close still sees Online as true and logs the release.
		/// </summary>
		public override bool Online
		{
			set
			{
				if(value)
				{
					if(!Online)
					{
						BService.Instance.MessageCollection.AddLog(
							"Interface allocated",this);
					}
					base.Online = value;
                }
				else
				{
					Close();
                    base.Online = value;
				}

			}
			get
			{
				return base.Online;
			}
		}



        /// <summary>
        /// opens the Communication
        /// </summary>
		public override void Open()
		{
            Open(DefaultIP);
		}

		public override void Open(uint id)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override void Open(string Ip)
		{
			BService.Instance.MessageCollection.AddLog(
				string.Format("Waiting for connection to {0}",Ip),this);
			if(!Online)
				throw(new Exception(
					"Requested operation only online available"));
            UdpChannel ch = new UdpChannel(Ip, UPA_SERVER_PORT); 
            Add(ch);
			BService.Instance.MessageCollection.AddLog(
					string.Format("Device {0} connected",ch.DeviceInfo),ch);

		}

		/// <summary>
		/// Opens a channel for one address and returns it; worker_DoWork calls it on a background
		/// thread. A set abort flag makes it throw before anything is created, and any failure is
		/// logged with the address and rethrown.
		/// </summary>
		public UdpChannel PingOpen(string Ip)
		{
			if(!Online)
				throw(new Exception(
					"Requested operation only online available"));
			try
			{
                if (scanAborted)
                {
                    throw (new Exception("Scan aborted"));
                }
				BService.Instance.MessageCollection.AddLog(
					string.Format("Try to open {0}",Ip),this);
                UdpChannel ch = new UdpChannel(Ip, UPA_SERVER_PORT, true);
                // A failed communication ping is swallowed, so the channel is added even when the
                // device does not answer it.
                try { ch.PingCommunication(); }catch{}
                Add(ch);
				BService.Instance.MessageCollection.AddLog(
					string.Format("Device {0} opened",ch.DeviceInfo),ch);
				return ch;
			}
			catch(Exception e)
			{
				BService.Instance.MessageCollection.AddLog(
					string.Format("Device {0} open failed",Ip),this);
				throw(e);
			}
		}

		private byte[] swapBytes(byte[] bytes)
		{
			byte[] ret = new byte[bytes.Length];
			for(int i=0; i<bytes.Length; i++)
			{
				ret[bytes.Length-i-1] = bytes[i];
			}
			return ret;
		}

        public void Scan(IPAddress Lowest, IPAddress Highest)
        {
            Scan(Lowest, Highest, 255, scanNetworkData.DefaultScanTimeout);
        }

		public void Scan(IPAddress Lowest, IPAddress Highest, int Ttl, int Timeout)
		{
			// Clears a leftover abort, so an earlier AbortScan does not stop this scan.
			scanAborted = false;
			BService.Instance.MessageCollection.AddLog(
				string.Format("Searching devices from IP {0} to {1}",Lowest,Highest),this);
			scanNetworkData data = new scanNetworkData();
			foundIps = new List<IPAddress>();
			try
			{
				data.ScanTimeout = Timeout;
				uint iLow = BitConverter.ToUInt32(swapBytes(Lowest.GetAddressBytes()),0);
				uint iHigh = BitConverter.ToUInt32(swapBytes(Highest.GetAddressBytes()),0);

				data.Workers = new List<TagBackgroundWorker>();
				data.Pings = new List<Ping>();
				data.WaitPing = new AutoResetEvent(false);
				data.WaitScan = new AutoResetEvent(false);

				for(uint i=iLow;i<=iHigh; i++)
				{
					Ping ping = new Ping();
					// Completion handlers of earlier pings remove entries meanwhile.
					lock(data.Pings)
						data.Pings.Add(ping);
					ping.PingCompleted += new PingCompletedEventHandler(ping_PingCompleted);
					IPAddress target = new IPAddress(swapBytes(BitConverter.GetBytes(i)));
					BService.Instance.Sleep(5);
					ping.SendAsync(target,data);
				}
				// A second pass pings every address again with new Ping objects. A repeated reply
				// is dropped by the foundIps check in ping_PingCompleted.
				for(uint i=iLow;i<=iHigh; i++)
				{
					Ping ping = new Ping();
					lock(data.Pings)
						data.Pings.Add(ping);
					ping.PingCompleted += new PingCompletedEventHandler(ping_PingCompleted);
					IPAddress target = new IPAddress(swapBytes(BitConverter.GetBytes(i)));
					BService.Instance.Sleep(5);
					ping.SendAsync(target,data);
				}
				// wait for Workers

				for(int i=0; i<500; i++)
				{
					if(scanAborted)
					{
						throw(new Exception("Scan aborted"));
					}
					BService.Instance.DoDefault();
					Monitor.Enter(data.Workers);
					try
					{
						if(data.Workers.Count != 0 || data.Pings.Count != 0)
							break;
					}
					finally
					{
						Monitor.Exit(data.Workers);
					}
				}
				// The deadline is Timeout ms from now; for example, 5000 adds 50,000,000 ticks.
				DateTime dtEnd = DateTime.Now + new System.TimeSpan(Convert.ToInt64(Timeout) * TimeSpan.TicksPerMillisecond);
				// Polls every 10 ms until both lists are empty or the deadline passes. An abort
				// throws here, and the cleanup in finally still runs.
				while(true)
				{
					if(scanAborted)
					{
						throw(new Exception("Scan aborted"));
					}
					if(DateTime.Now > dtEnd)
						break;
					BService.Instance.Sleep(10);
					BService.Instance.DoDefault();
					Monitor.Enter(data.Workers);
					try
					{
						if(data.Workers.Count == 0 && data.Pings.Count == 0)
							break;
					}
					finally
					{
						Monitor.Exit(data.Workers);
					}
				}
				

			}
			finally
			{
				// The lists are copied under their locks before cancelling because the completion
				// handlers remove entries from them.
				Ping[] pings;
				Monitor.Enter(data.Pings);
				try
				{
					pings = data.Pings.ToArray();
				}
				finally
				{
					Monitor.Exit(data.Pings);
				}
				foreach(Ping ping in pings)
				{
					// A ping whose reply has just arrived is no longer in progress and can't be cancelled.
					try { ping.SendAsyncCancel(); }catch(InvalidOperationException){}
				}

				TagBackgroundWorker[] workers;
				Monitor.Enter(data.Workers);
				try
				{   
					workers = data.Workers.ToArray();
				}
				finally
				{
					Monitor.Exit(data.Workers);
				}
				foreach(TagBackgroundWorker worker in workers)
				{
					scanNetworkData d = worker.Tag as scanNetworkData;
					// A finishing worker may set its channel to null meanwhile.
					UdpChannel channel = d.channel;
					if(channel != null)
						channel.AbortScan();
					// CancelAsync only requests cancellation, because worker_DoWork checks
					// scanAborted and not CancellationPending.
					worker.CancelAsync();
				}
                scanAborted = false; //in case thread fail and call close parallel to other thread (d.channel==null)
			}
		}

		private void InitThreadPool()
		{
			int threadMax, completeMax;
			ThreadPool.GetMaxThreads(out threadMax, out completeMax);
			if(threadMax < maxWorkerThreads)
				threadMax = maxWorkerThreads;
			if(completeMax < maxCompleteThreads)
				completeMax = maxCompleteThreads;
			ThreadPool.SetMaxThreads(threadMax, completeMax);
		}

		/// <summary>
		/// Only sets the flag. The running scan notices it at its next poll and throws "Scan
		/// aborted", and handlers and workers stop at their own checks.
		/// </summary>
		public void AbortScan()
		{
			scanAborted=true;
		}

		public void Scan(NetworkInterface net, int Ttl)
		{
			scanAborted = false;
			scanNetworkData data = new scanNetworkData();
			foundIps = new List<IPAddress>();
			if(net.GetIPProperties().UnicastAddresses.Count == 0)
				return;
			try
			{
				BService.Instance.MessageCollection.AddLog(
					string.Format("Searching devices in network {0}",net.Name),this);
				data.Workers = new List<TagBackgroundWorker>();
				data.Pings = new List<Ping>();
				data.WaitPing = new AutoResetEvent(false);
				data.WaitScan = new AutoResetEvent(false);
				byte[] mask = net.GetIPProperties().UnicastAddresses[0].IPv4Mask.GetAddressBytes();
				for(byte i=1; i<=254; i++)
				{
					if(scanAborted)
					{
						throw(new Exception("Scan aborted"));
					}
					if((mask[3] | i) != i)
						continue;
					byte[] ipNew = net.GetIPProperties().UnicastAddresses[0].Address.GetAddressBytes();
					ipNew[3] = i;
					Ping ping = new Ping();
					// Completion handlers of earlier pings remove entries meanwhile.
					lock(data.Pings)
						data.Pings.Add(ping);
					ping.PingCompleted += new PingCompletedEventHandler(ping_PingCompleted);
					BService.Instance.Sleep(5);
					ping.SendAsync(new IPAddress(ipNew),data);
				}

				for(byte i=1; i<=254; i++)
				{
					if(scanAborted)
					{
						throw(new Exception("Scan aborted"));
					}
					if((mask[3] | i) != i)
						continue; 
					byte[] ipNew = net.GetIPProperties().UnicastAddresses[0].Address.GetAddressBytes();
					ipNew[3] = i;
					Ping ping = new Ping();
					lock(data.Pings)
						data.Pings.Add(ping);
					ping.PingCompleted += new PingCompletedEventHandler(ping_PingCompleted);
					BService.Instance.Sleep(5);
					ping.SendAsync(new IPAddress(ipNew),data);
				}
				// wait for Workers

				for(int i=0; i<500; i++)
				{
					if(scanAborted)
					{
						throw(new Exception("Scan aborted"));
					}
					BService.Instance.DoDefault();
					Monitor.Enter(data.Workers);
					try
					{
						if(data.Workers.Count != 0 || data.Pings.Count != 0)
							break;
					}
					finally
					{
						Monitor.Exit(data.Workers);
					}
				}
				// The limit is fixed at scanNetworkData.DefaultScanTimeout, 120000 ms.
				DateTime dtEnd = DateTime.Now + new System.TimeSpan(scanNetworkData.DefaultScanTimeout * TimeSpan.TicksPerMillisecond);
				while(true)
				{
					if(scanAborted)
					{
						throw(new Exception("Scan aborted"));
					}
					if(DateTime.Now > dtEnd)
						break;
					BService.Instance.Sleep(10);
					BService.Instance.DoDefault();
					Monitor.Enter(data.Workers);
					try
					{
						if(data.Workers.Count == 0 && data.Pings.Count == 0)
							break;
					}
					finally
					{
						Monitor.Exit(data.Workers);
					}
				}
			
			}
			finally
			{
				Ping[] pings;
				Monitor.Enter(data.Pings);
				try
				{
					pings = data.Pings.ToArray();
				}
				finally
				{
					Monitor.Exit(data.Pings);
				}
				foreach(Ping ping in pings)
				{
					// A ping whose reply has just arrived is no longer in progress and can't be cancelled.
					try { ping.SendAsyncCancel(); }catch(InvalidOperationException){}
				}
				TagBackgroundWorker[] workers;
				Monitor.Enter(data.Workers);
				try
				{   
					workers = data.Workers.ToArray();
				}
				finally
				{
					Monitor.Exit(data.Workers);
				}
				foreach(TagBackgroundWorker worker in workers)
				{
					scanNetworkData d = worker.Tag as scanNetworkData;
					// A finishing worker may set its channel to null meanwhile.
					UdpChannel channel = d.channel;
					if(channel != null)
						channel.AbortScan();
					worker.CancelAsync();
				}
				scanAborted = false;
			}
		}

		/// <summary>
		/// Scans the subnet of the local interface whose first unicast address equals Ip; if none
		/// matches, nothing is scanned. An interface whose properties throw is logged as a warning,
		/// and the search goes on.
		/// </summary>
		public void Scan(string Ip, int Ttl)
		{
			IPAddress ip = IPAddress.Parse(Ip);
			foreach(NetworkInterface netCard in NetworkInterface.GetAllNetworkInterfaces())
			{
				try
				{
					if(netCard.GetIPProperties().UnicastAddresses.Count > 0)
					{
						if(netCard.GetIPProperties().UnicastAddresses[0].Address.Equals(ip))
						{
							Scan(netCard, Ttl);
							break;
						}
					}
				}
				catch(Exception e)
				{
					BService.Instance.MessageCollection.AddWarning(e);
				}
			}
		}

		/// <summary>
		/// Per-scan state passed as the ping user state. Pings, Workers, WaitPing and WaitScan are
		/// shared through the shallow clones, while Ipadr and channel belong to one worker's clone.
		/// </summary>
		private class scanNetworkData
		{
			public const int DefaultScanTimeout = 120000;
			public List<Ping> Pings;
			public List<TagBackgroundWorker> Workers;
			public IPAddress Ipadr;
			public AutoResetEvent WaitPing;
			public AutoResetEvent WaitScan;
			public int ScanTimeout =  DefaultScanTimeout;
			public UdpChannel channel;

			public scanNetworkData Clone()
			{
				return this.MemberwiseClone() as scanNetworkData;
			}
		}

        /// <summary>
        /// Runs for each finished ping. It skips errors, cancellations, aborts, non-success
        /// replies, repeated addresses, local interface addresses and addresses this manager
        /// already holds. Otherwise it registers and starts a worker with its clone. The finally
        /// removes and disposes the ping and sets WaitPing once none remain.
        /// </summary>
        private void ping_PingCompleted(object sender, PingCompletedEventArgs e)
		{
			scanNetworkData data = (e.UserState as scanNetworkData).Clone();
			try
			{
                if (e.Error != null || e.Cancelled || scanAborted)
				{
					return;
				}
				if(e.Reply.Status == IPStatus.Success)
				{
					Monitor.Enter(foundIps);
					try
					{   // doubled IP found, if router pakets then answer from two adr!
						if(foundIps.Contains(e.Reply.Address))
							return;
						foundIps.Add(e.Reply.Address);
					}
					finally
					{
						Monitor.Exit(foundIps);
					}
					foreach(NetworkInterface netCard in NetworkInterface.GetAllNetworkInterfaces())
					{
						try
						{
							if(netCard.GetIPProperties().UnicastAddresses.Count > 0)
							{
								// A reply from the first unicast address of a local interface is
								// this machine itself and is not opened.
								if(e.Reply.Address.ToString() == netCard.GetIPProperties().UnicastAddresses[0].Address.ToString() ||
									e.Reply.Address == IPAddress.Parse(netCard.GetIPProperties().UnicastAddresses[0].Address.ToString())
									)
									return;
							}
						}
						catch(Exception ex)
						{
							BService.Instance.MessageCollection.AddWarning(ex);
						}
					}
				
					BService.Instance.MessageCollection.AddLog("IP found",e.Reply.Address.ToString(),this.TextId);

					// The indexer lookup by address text skips an address that already has an
					// entry in this manager.
					if(this[e.Reply.Address.ToString()] != null)
						return;

					TagBackgroundWorker worker = new TagBackgroundWorker();
					worker.WorkerSupportsCancellation = true; 
					worker.DoWork += new DoWorkEventHandler(worker_DoWork);
					worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
					// The worker gets its data before Scan's cleanup can find it in Workers.
					data.Ipadr = e.Reply.Address;
					worker.Tag = data;
					Monitor.Enter(data.Workers);
					try
					{
						data.Workers.Add(worker);
					}
					finally
					{
						Monitor.Exit(data.Workers);
					}
					worker.RunWorkerAsync(data);
				}
			}
			finally
			{
				Monitor.Enter(data.Pings);
				try
				{
					data.Pings.Remove(sender as Ping);
					// A completed or cancelled ping is not used again.
					(sender as Ping).Dispose();
					if(data.Pings.Count == 0)
					{
						data.WaitPing.Set();
					}
				}
				finally
				{
					Monitor.Exit(data.Pings);
				}
			}
		}

		/// <summary>
		/// Removes the finished worker from Workers. If the scan was aborted, it also removes the
		/// worker's channel and clears it. Any exception, such as from a null channel, is
		/// swallowed.
		/// </summary>
		private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			try
			{
				scanNetworkData datainner = (sender as TagBackgroundWorker).Tag as scanNetworkData;
				Monitor.Enter(datainner.Workers);
				try
				{
					datainner.Workers.Remove(sender as TagBackgroundWorker);
					if(scanAborted)
					{
						datainner.channel.Remove();
						datainner.channel = null;
					}
					if(datainner.Workers.Count == 0)
					{
						datainner.WaitScan.Set();
					}
				}
				finally
				{
					Monitor.Exit(datainner.Workers);
				}
			}
			catch
			{
			}
		}
		/// <summary>
		/// Opens a channel for the clone's Ipadr via PingOpen, then creates its parameter device.
		/// If an abort arrives during PingOpen, the new channel is removed again. A failed device
		/// creation is logged as a warning, and other exceptions are swallowed.
		/// </summary>
		private void worker_DoWork(object sender, DoWorkEventArgs e)
		{
			try
			{
				scanNetworkData datainner = (sender as TagBackgroundWorker).Tag as scanNetworkData;
				if(scanAborted)
				{
					return;
				}
                datainner.channel = this.PingOpen((e.Argument as scanNetworkData).Ipadr.ToString());
				if(scanAborted)
				{
					datainner.channel.Remove();
                    datainner.channel = null;
					return;
				}
				try
				{
                    BService.Instance.MessageCollection.AddLog("Try to create device", datainner.channel);
                    datainner.channel.CreateParaDevice(true);
				}
                catch(Exception ex)
                {
                    BService.Instance.MessageCollection.AddWarning(ex);
                }
            }
			catch{}
		}
		public virtual int TimeoutPingOpen
		{
			set {pingOpenTimeout = value;}
			get {return pingOpenTimeout;}
		}


        /// <summary>
        /// Only logs, and only while online.
        /// </summary>
        public override void Close()
        {
            if (Online)
            {
                BService.Instance.MessageCollection.AddLog(
                "Interface released",this);
            }
        }

        /// <summary>
        /// Adds a Tag so the handlers and the scan cleanup can reach each worker's scanNetworkData
        /// clone.
        /// </summary>
        private class TagBackgroundWorker : BackgroundWorker
        {
            public object Tag;
        }
        private static System.Drawing.Image icon
        {
            get
            {
                System.Resources.ResourceManager rm = new System.Resources.ResourceManager("Vendor.DriveServiceTool.xline.Resource1", typeof(Resource1).Assembly);
                return (System.Drawing.Image)(rm.GetObject(name));
            }
        }
        private static string name
        {
            get
            {
                return "UdpManager";
            }
        }
        public override string Name
        {
            get
            {
                return name;
            }
        }
        public override System.Drawing.Image Icon
        {
            get
            {
                return icon;
            }
        }

    }
}
