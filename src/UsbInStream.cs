/*
 * Exposes bytes that arrive from a USB device as a read-only Stream. Setting Online to true opens
 * the device by index, runs the shared UsbIoBase.Init, binds and starts continuous reading in
 * SingleBufferSize packets. Each ReadComplete event copies the received bytes into a locked queue
 * and signals receiveDataReady. Read waits until the queue holds the requested count or
 * ReadTimeout passes, then dequeues the bytes. Close, or setting Online to false, stops reading,
 * runs UsbIoBase.DeInit and closes the device, while counters on the shared UsbIoMonitor record
 * calls and byte totals.
 */
using System;
using System.Collections.Generic;
using USBIOCOMLib;
using Vendor.DriveServiceTool.Abstracts;
using System.Threading;

namespace Vendor.DriveServiceTool.xline
{
  [Serializable]
  public class UsbInStream : System.IO.Stream
  {
    /// <summary>
    /// Filled by device_ReadComplete and emptied by Read and Clear; every access locks on the queue
    /// object itself.
    /// </summary>
    [NonSerialized]
    System.Collections.Generic.Queue<Byte> queue;
    /// <summary>
    /// Out parameter shared by the driver calls; each caller checks it right after its own call.
    /// </summary>
    [NonSerialized]
    int Status;
    int deviceIndex;
    [NonSerialized]
    private USBIOCOMLib.USBIOInterface3Class device;
    UsbIoMonitor UsbMonitor;
    [NonSerialized]
    AutoResetEvent receiveDataReady;

    /// <summary>
    /// Filled by ReadData and sized to TotalBufferSize (65536); only its first noBytes entries are
    /// new on each completion.
    /// </summary>
    System.Array readArray;

    public UsbInStream(int index, UsbIoMonitor mon)
      : this(index, true, mon)
    {
    }
    [NonSerialized]
    string errorString = "";

    bool online;

    private long position;
    private int readTimeout;
    /// <summary>
    /// deviceIndex must be assigned before Online, because the Online setter opens the device with
    /// it.
    /// </summary>
    public UsbInStream(int index, bool online, UsbIoMonitor mon)
    {
      UsbMonitor = mon;

      UsbMonitor.InStr_ConstructorCall++;
      InstallBuffer();
      readArray = Array.CreateInstance(typeof(Byte), UsbIoBase.TotalBufferSize);
      deviceIndex = index;
      Online = online;
    }

    public USBIOInterface3Class Device
    {
      get
      {
        return device;
      }
    }

    public string ErrorString
    {
      get { return errorString; }
    }

    public bool IsError()
    {
      return errorString.Length != 0;
    }

    public void QuitError()
    {
      errorString = "";
    }

    /// <summary>
    /// Runs on each driver read completion and moves the new bytes into the queue before waking a
    /// waiting Read.
    /// </summary>
    private void device_ReadComplete(object Obj)
    {
      UsbMonitor.InStr_ReadComplete++;
      int noBytes;
      Device.ReadData(ref readArray, out noBytes, out Status);
      // ReadData runs before this check, so while offline the fetched bytes are dropped and a bad
      // status raises no error.
      if (!Online) return;
      if (Status != (int)USBIOCOM_ERR_CODES.USBIOCOM_ERROR_SUCCESS)
        throw new Exception(string.Format("Error ReadData {0}", System.Enum.GetName(typeof(USBIOCOM_ERR_CODES), Status)));
      UsbMonitor.InStr_IncommingBytes += noBytes;
      int readBytes = 0;
      foreach (byte res in readArray)
      {
        // The count is compared before it is incremented: with noBytes = 3, entries 0, 1 and 2 are
        // queued and the fourth pass breaks.
        if (readBytes++ == noBytes) break;
        try
        {
          Monitor.Enter(queue);
          queue.Enqueue(res);
        }
        finally { Monitor.Exit(queue); }
      }
      // An AutoResetEvent releases a single waiter, which in Read is the 1 ms wait loop rechecking
      // Length.
      receiveDataReady.Set();
    }

    /// <summary>
    /// Reports true only when a device object exists and the flag is set; the setter returns early
    /// when the state does not change.
    /// </summary>
    public bool Online
    {
      get
      {
        return device != null && online;
      }
      set
      {
        if (Online == value) return;

        if (value)
        {
          try
          {
            // A fresh queue drops any bytes left over from an earlier session.
            InstallBuffer();
            device = new USBIOInterface3Class();
            receiveDataReady = new AutoResetEvent(false);
            // The handler is attached before StartReading, so the first completion already has a
            // receiver.
            device.ReadComplete += new USBIOEventHandler(device_ReadComplete);
            Device.OpenDevice(deviceIndex, out Status);
            if (Status != (int)USBIOCOM_ERR_CODES.USBIOCOM_ERROR_SUCCESS)
              throw new Exception(string.Format("Cannot open the USB device: {0}", System.Enum.GetName(typeof(USBIOCOM_ERR_CODES), Status)));
            // Init returns early when another stream has already initialised, so the in and out
            // streams can open in either order.
            UsbIoBase.Init(Device);
            Device.Bind(129, out Status);
            if (Status != (int)USBIOCOM_ERR_CODES.USBIOCOM_ERROR_SUCCESS)
              throw new Exception(string.Format("Error Bind {0}", System.Enum.GetName(typeof(USBIOCOM_ERR_CODES), Status)));
            Device.StartReading(UsbIoBase.SingleBufferSize, UsbIoBase.BufferCount, 5, out Status);
            if (Status != (int)USBIOCOM_ERR_CODES.USBIOCOM_ERROR_SUCCESS)
              throw new Exception(string.Format("Error StartReading {0}", System.Enum.GetName(typeof(USBIOCOM_ERR_CODES), Status)));
            QuitError();
          }
          catch (Exception ex)
          {
            // Close skips a stream that never came online, so a device opened before the failure
            // is closed here.
            if (device != null) device.CloseDevice();
            throw new Exception(string.Format("Error while opening USB device: {0}", ex.Message));
          }
        }
        else
        {
          Close();
        }
        // The flag is set only after the open sequence has completed; a failure throws first and
        // leaves it unchanged.
        online = value;
      }

    }

    /// <summary>
    /// Does nothing unless Online; the nested finally blocks make DeInit run even if StopReading
    /// fails, and the device close and flag reset run even if DeInit throws, with any error
    /// rewrapped.
    /// </summary>
    public override void Close()
    {
      if (Online)
      {
        try
        {
          try
          {
            try
            {
              // StopReading sets no status, so an earlier driver call's status is cleared first.
              Status = (int)USBIOCOM_ERR_CODES.USBIOCOM_ERROR_SUCCESS;
              Device.StopReading();
              if (Status != (int)USBIOCOM_ERR_CODES.USBIOCOM_ERROR_SUCCESS)
                throw new Exception(string.Format("Error StopReading: {0}", System.Enum.GetName(typeof(USBIOCOM_ERR_CODES), Status)));
            }
            finally
            {
              UsbIoBase.DeInit(Device);
            }
          }
          finally
          {
            Device.CloseDevice();
            base.Close();
            online = false;
          }
        }
        catch (Exception ex)
        {
          throw new Exception(string.Format("Error while closing USB device: {0}", ex.Message));
        }
      }
    }
    public override bool CanRead
    {
      get { return true; }
    }
    public override bool CanSeek
    {
      get { return false; }
    }
    public override bool CanWrite
    {
      get { return false; }
    }

    /// <summary>
    /// Queued bytes are counted as discarded on the monitor before they are removed.
    /// </summary>
    public void Clear()
    {
      try
      {
        Monitor.Enter(queue);
        UsbMonitor.InStr_DiscardedBytes += queue.Count;
        queue.Clear();
      }
      finally { Monitor.Exit(queue);}

      QuitError();
    }

    void InstallBuffer()
    {
      queue = new Queue<byte>(UsbIoBase.TotalBufferSize);
    }

    public override void Flush()
    {
    }

    /// <summary>
    /// Counts bytes received but not yet read, under the queue lock.
    /// </summary>
    public override long Length
    {
      get
      {
        try
        {
          Monitor.Enter(queue);
          return queue.Count;
        }
        finally { Monitor.Exit(queue);}
      }
    }

    public override long Position
    {
      get
      {
        return position;
      }
      set
      {
        position = value;
      }
    }
    /// <summary>
    /// Returns only once all count bytes are available; otherwise it throws on timeout without
    /// consuming anything.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
      int i = 0;
      UsbMonitor.InStr_ReadOrders++;

      int to = this.ReadTimeout;
      // A timeout of zero or less waits up to int.MaxValue ms.
      if (to <= 0) to = int.MaxValue;
      TimeOutSpan ToSpan = new TimeOutSpan(to);
      // Polls in 1 ms waits so Length is rechecked even when no completion signals; for example,
      // count 10 with 4 queued and a 50 ms timeout throws unless 6 more bytes arrive within about
      // 50 ms.
      while (!ToSpan.Elapsed && count > Length)
      {
        receiveDataReady.WaitOne(1, false);
			}
      if (count > Length) throw new Exception("USB read timeout");
      while (i < count)
      {
        try
        {
          Monitor.Enter(queue);
          // After the wait the queue holds at least count bytes, so this break only triggers if a
          // concurrent Clear emptied it.
          if (queue.Count == 0) break;
          buffer[offset+i] = queue.Dequeue();
        }
        finally { Monitor.Exit(queue); }
        i++;
      }
      // The monitor adds the requested count, not the number of bytes copied.
      UsbMonitor.InStr_ReadedBytes += count;
      if (IsError())
      {
        Exception ex = new Exception(this.ErrorString);
        QuitError();
        throw ex;
      }
      return i;
    }

    public override int ReadTimeout
    {
      get
      {
        return readTimeout;
      }
      set
      {
        readTimeout = value;
      }
    }

    public override long Seek(long offset, System.IO.SeekOrigin origin)
    {
      throw new Exception("No seek supported");
    }

    public override void SetLength(long value)
    {
      throw new Exception("No SetLength supported");
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      throw new Exception("UsbInStream has no write access");
    }
  }
}
