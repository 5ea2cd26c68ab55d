// Stand-in for the USBIO driver's COM library (USBIOCOMLib): the members the xLine module calls.
// Instead of a USB device it reaches a drive stand-in over TCP at the loopback endpoint named by the
// environment variable XLINE_USBIO_ENDPOINT ("address:port"). The instances that open one device
// index share one connection: the one bound to endpoint 2 sends, the one bound to 129 raises
// ReadComplete as bytes arrive and hands them out through ReadData.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace USBIOCOMLib
{
	public enum USBIOCOM_ERR_CODES
	{
		USBIOCOM_ERROR_SUCCESS = 0,
		USBIOCOM_DEVICE_NOT_PRESENT = -536870900,
		USBIOCOM_NOT_BOUND = -536870899,
		USBIOCOM_ERROR_WRITE = -536870898
	}

	public delegate void USBIOEventHandler(object Obj);

	public class USBIOInterface3Class
	{
		public const string EndpointVariable = "XLINE_USBIO_ENDPOINT";
		private const int ReadPipe = 129;

		private static Dictionary<int, TcpClient> connections = new Dictionary<int, TcpClient>();
		private static Dictionary<int, int> users = new Dictionary<int, int>();
		private int deviceIndex = -1;
		private int pipe;
		private Thread reader;
		private Queue<byte> received = new Queue<byte>();

		public event USBIOEventHandler ReadComplete;
		public event USBIOEventHandler WriteComplete;
		public event USBIOEventHandler WriteStatusAvailable;

		private static TcpClient Connect()
		{
			string endpoint = Environment.GetEnvironmentVariable(EndpointVariable);
			if (string.IsNullOrEmpty(endpoint))
				return null;
			string[] parts = endpoint.Split(':');
			try
			{
				return new TcpClient(parts[0], int.Parse(parts[1]));
			}
			catch (SocketException)
			{
				return null;
			}
		}

		/// <summary>Counts the drives that answer at the endpoint (at most one).</summary>
		public void EnumerateDevices(string guid, out int count)
		{
			lock (connections)
			{
				if (connections.Count != 0)
				{
					count = connections.Count;
					return;
				}
			}
			TcpClient probe = Connect();
			count = probe == null ? 0 : 1;
			if (probe != null)
				probe.Close();
		}

		public void OpenDevice(int index, out int status)
		{
			lock (connections)
			{
				TcpClient client;
				if (!connections.TryGetValue(index, out client))
				{
					client = index == 0 ? Connect() : null;
					if (client == null)
					{
						status = (int)USBIOCOM_ERR_CODES.USBIOCOM_DEVICE_NOT_PRESENT;
						return;
					}
					connections[index] = client;
					users[index] = 0;
				}
				users[index]++;
			}
			deviceIndex = index;
			status = (int)USBIOCOM_ERR_CODES.USBIOCOM_ERROR_SUCCESS;
		}

		/// <summary>Closes the shared connection with the last instance of the device.</summary>
		public void CloseDevice()
		{
			if (deviceIndex < 0)
				return;
			lock (connections)
			{
				if (connections.ContainsKey(deviceIndex) && --users[deviceIndex] == 0)
				{
					connections[deviceIndex].Close();
					connections.Remove(deviceIndex);
				}
			}
			deviceIndex = -1;
		}

		private NetworkStream Stream
		{
			get { lock (connections) return connections[deviceIndex].GetStream(); }
		}

		public void AddInterface(int number, int alternateSetting, int maxTransferSize, out int status) { status = 0; }
		public void SetConfiguration(int index, out int status) { status = 0; }
		public void UnconfigureDevice(out int status) { status = 0; }
		public void Bind(int endpoint, out int status) { pipe = endpoint; status = 0; }
		public void Unbind(out int status) { pipe = 0; status = 0; }

		/// <summary>Starts a thread that raises ReadComplete for every chunk of bytes received.</summary>
		public void StartReading(int sizeOfBuffer, int numberOfBuffers, int maxErrorCount, out int status)
		{
			if (pipe != ReadPipe || deviceIndex < 0)
			{
				status = (int)USBIOCOM_ERR_CODES.USBIOCOM_NOT_BOUND;
				return;
			}
			NetworkStream stream = Stream;
			reader = new Thread(delegate()
			{
				byte[] buffer = new byte[sizeOfBuffer];
				try
				{
					int n;
					while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
					{
						lock (received)
							for (int i = 0; i < n; i++)
								received.Enqueue(buffer[i]);
						if (ReadComplete != null)
							ReadComplete(this);
					}
				}
				catch (Exception)
				{
				}
			});
			reader.IsBackground = true;
			reader.Start();
			status = 0;
		}

		public void StopReading()
		{
			reader = null;
		}

		/// <summary>Hands out the bytes received so far, as many as the array holds.</summary>
		public void ReadData(ref Array buffer, out int count, out int status)
		{
			lock (received)
			{
				count = Math.Min(buffer.Length, received.Count);
				for (int i = 0; i < count; i++)
					buffer.SetValue(received.Dequeue(), i);
			}
			status = 0;
		}

		public void StartWriting(int sizeOfBuffer, int numberOfBuffers, int maxErrorCount, int writeStatus, out int status)
		{
			status = pipe == 2 && deviceIndex >= 0 ? 0 : (int)USBIOCOM_ERR_CODES.USBIOCOM_NOT_BOUND;
		}

		public void StopWriting() { }

		/// <summary>Sends one packet and raises WriteComplete.</summary>
		public void WriteData(ref Array buffer, int userId, out int status)
		{
			try
			{
				byte[] data = (byte[])buffer;
				Stream.Write(data, 0, data.Length);
				status = 0;
			}
			catch (Exception)
			{
				status = (int)USBIOCOM_ERR_CODES.USBIOCOM_ERROR_WRITE;
			}
			if (WriteComplete != null)
				WriteComplete(this);
			if (WriteStatusAvailable != null)
				WriteStatusAvailable(this);
		}
	}
}
