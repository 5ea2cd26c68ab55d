/*
 * Sends bytes to a USB device as a write-only Stream, in fixed 64-byte packets handed to the
 * driver by a background thread. Write enqueues bytes under a lock and signals WriteStartEvent;
 * WriteLoop waits until a full packet is queued or FlushAll sets writeAll, copies up to 64 bytes
 * into buf and calls WriteData, pausing between packets by pauseTime. Failures inside the thread
 * are stored in errorString and thrown by the next Write or FlushAll. Setting Online to true
 * opens, initialises, binds and starts writing before starting the thread, so Write and FlushAll
 * need an online stream. Close stops the thread before stopping the driver.
 */
using System;
using System.Collections.Generic;
using USBIOCOMLib;
using Vendor.DriveServiceTool.Abstracts;
using System.Threading;

namespace Vendor.DriveServiceTool.xline
{
  [Serializable]
  public class UsbOutStream : System.IO.Stream
  {
    /// <summary>
    /// Packet size passed to StartWriting and also the byte threshold for the inter-packet pause.
    /// </summary>
    const int pauseSize = 64;
    /// <summary>
    /// Pause in milliseconds between packets, used when no valid value has been set.
    /// </summary>
    const int defaultPauseTime = 4;

    [NonSerialized]
    System.Collections.Generic.Queue<Byte> queue;
    [NonSerialized]
    int Status;
    int deviceIndex;
    [NonSerialized]
    private USBIOCOMLib.USBIOInterface3Class device;
    /// <summary>
    /// One-shot timer that ends a pause; it is created on first use and disposed by the finalizer.
    /// </summary>
    [NonSerialized]
    private Timer downGradeTimer;
    UsbIoMonitor UsbMonitor;
		/// <summary>
		/// A value of zero sends packets without pausing, because pauseWriteBegin then signals at
		/// once.
		/// </summary>
		private int pauseTime = defaultPauseTime;
    [NonSerialized]
    Thread WriteThread;
    [NonSerialized]
    AutoResetEvent WriteStartEvent;
    [NonSerialized]
    AutoResetEvent WriteContinueEvent;
    [NonSerialized]
    AutoResetEvent pauseElapsedEvent;
    bool online;
    /// <summary>
    /// Set true just before WriteData and cleared by either completion event; while set, WriteLoop
    /// sends nothing new.
    /// </summary>
    [NonSerialized]
    bool writePending;
    /// <summary>
    /// Set by FlushAll so that a final packet shorter than 64 bytes is sent; cleared once that
    /// packet goes out.
    /// </summary>
    [NonSerialized]
    bool writeAll;
    /// <summary>
    /// Bytes sent since the last pause or the last Write call, which resets it.
    /// </summary>
    [NonSerialized]
    int doneCounter;

    public UsbOutStream(int index, UsbIoMonitor mon)
      : this(index, true, mon)
    {
    }
    [NonSerialized]
    string errorString = "";


    /// <summary>
    /// Always sent whole: a short final packet still sends all 64 bytes, padded with zeros after
    /// the new bytes.
    /// </summary>
    System.Array buf = Array.CreateInstance(typeof(Byte), pauseSize);

    /// <summary>
    /// Milliseconds FlushAll waits for the queue to drain.
    /// </summary>
    int writeTimeout = 1000;

    public UsbOutStream(int index, bool online, UsbIoMonitor mon)
    {
      UsbMonitor = mon;
      deviceIndex = index;
      writePending = false;
      Online = online;
      UsbMonitor.OutStr_ConstructorCall++;
    }
    ~UsbOutStream()
    {
      if (downGradeTimer != null)
      {
        downGradeTimer.Dispose(); downGradeTimer = null;
      }
    }

    /// <summary>
    /// A pause of zero signals the event at once so that pauseWriteEnd does not block.
    /// </summary>
    private void pauseWriteBegin(int ms)
    {
      if (ms == 0)
      { 
        pauseElapsedEvent.Set();
        return;
      }
			if (downGradeTimer == null)
			{
				downGradeTimer = new Timer(new TimerCallback(downGradeTimer_Elapsed), null, Timeout.Infinite, Timeout.Infinite);
			}
      downGradeTimer.Change(ms, Timeout.Infinite);
    }
    /// <summary>
    /// Blocks the write thread until the timer callback, or a zero pause, signals the event.
    /// </summary>
    private void pauseWriteEnd()
    {
      pauseElapsedEvent.WaitOne();
    }
    /// <summary>
    /// The timer is disarmed before the event is set, so it fires once per pause.
    /// </summary>
    private void downGradeTimer_Elapsed(Object sender)
    {
      downGradeTimer.Change(Timeout.Infinite, Timeout.Infinite);
      pauseElapsedEvent.Set();
    }

    public USBIOInterface3Class Device
    {
      get
      {
        return device;
      }
    }

    /// <summary>
    /// Clearing the pending flag lets WriteLoop hand over the next packet.
    /// </summary>
    private void Device_WriteComplete(object Obj)
    {
      UsbMonitor.OutStr_WriteComplete++;
      writePending = false;
      WriteContinueEvent.Set();
    }

    private void Device_WriteStatusAvailable(object Obj)
    {
      UsbMonitor.OutStr_WriteStatusAvailable++;
      writePending = false;
    }

    public void EnableWrite()
    {
      WriteEnabled = true;
    }

    /// <summary>
    /// Maps the write thread's state to enabled; a missing thread counts as disabled.
    /// </summary>
    public bool WriteEnabled
    {
      get
      {
        if (WriteThread == null) return false;
        switch (WriteThread.ThreadState)
        {
          case ThreadState.Aborted: return false;
          case ThreadState.AbortRequested: return false;
          case ThreadState.Background: return true;
          case ThreadState.Running: return true;
          case ThreadState.Stopped: return false;
          case ThreadState.StopRequested: return false;
          case ThreadState.Suspended: return false;
          case ThreadState.SuspendRequested: return false;
          case ThreadState.Unstarted: return false;
          case ThreadState.WaitSleepJoin: return true;
          default: return false;
        }
      }
      set
      {
        if (WriteThread == null) return;
        if (value && !WriteEnabled)
        {
          WriteThread.Start();
        }
        else if (!value && WriteEnabled)
        {
          // After Abort, the state is checked up to 100 times with no delay, and a thread still
          // counted as enabled makes the setter throw.
          int iterations = 100;
          PassiveWait wait = new PassiveWait();
          WriteThread.Abort();
          while ((--iterations) >= 0)
          {
            if (!WriteEnabled) break;
          }
          if (iterations < 0)
          {
            throw new Exception("Error while suspending USB write thread");
          }
        }
        QuitError();
      }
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
            InstallBuffer();
            device = new USBIOInterface3Class();
            device.WriteComplete += new USBIOEventHandler(Device_WriteComplete);
            device.WriteStatusAvailable += new USBIOEventHandler(Device_WriteStatusAvailable);
            Device.OpenDevice(deviceIndex, out Status);
            if (Status != (int)USBIOCOM_ERR_CODES.USBIOCOM_ERROR_SUCCESS)
              throw new Exception(string.Format("Cannot open the USB device: {0}", System.Enum.GetName(typeof(USBIOCOM_ERR_CODES), Status)));
            // Shares UsbIoBase state with the in stream, so whichever stream opens first performs
            // the initialisation.
            UsbIoBase.Init(Device);
            Device.Bind(2, out Status);
            if (Status != (int)USBIOCOM_ERR_CODES.USBIOCOM_ERROR_SUCCESS)
              throw new Exception(string.Format("Error Bind {0}", System.Enum.GetName(typeof(USBIOCOM_ERR_CODES), Status)));
            Device.StartWriting(pauseSize, UsbIoBase.BufferCount, 5, 0, out Status);
            if (Status != (int)USBIOCOM_ERR_CODES.USBIOCOM_ERROR_SUCCESS)
              throw new Exception(string.Format("Error StartWriting {0}", System.Enum.GetName(typeof(USBIOCOM_ERR_CODES), Status)));
            // The events are created before the thread starts, because WriteLoop and Write wait on
            // and signal them.
            WriteStartEvent = new AutoResetEvent(false);
            WriteContinueEvent = new AutoResetEvent(false);
            pauseElapsedEvent = new AutoResetEvent(false);
            WriteThread = new Thread(new ThreadStart(WriteLoop));
            WriteThread.IsBackground = true;
            EnableWrite();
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
    /// Clears the pending flag even when offline; while online the thread is aborted before
    /// StopWriting, so no WriteData is issued after it, and the finally blocks still run DeInit and
    /// close the device if an earlier step throws.
    /// </summary>
    public override void Close()
    {
      writePending = false;
      if (Online)
      {
        try
        {
          try
          {
            try
            {
              WriteEnabled = false;
              // StopWriting sets no status, so an earlier driver call's status is cleared first.
              Status = (int)USBIOCOM_ERR_CODES.USBIOCOM_ERROR_SUCCESS;
              Device.StopWriting();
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
            online = false;
            base.Close();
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
      get { return false; }
    }
    public override bool CanSeek
    {
      get { return false; }
    }
    public override bool CanWrite
    {
      get { return true; }
    }

    /// <summary>
    /// Drops all queued bytes and any stored error; WriteLoop also calls it when a send fails.
    /// </summary>
    public void Clear()
    {
      try
      {
        Monitor.Enter(queue);
        queue.Clear();
      }
      finally { Monitor.Exit(queue); }
      writePending = false;
      QuitError();
    }

    void InstallBuffer()
    {
      queue = new Queue<byte>(UsbIoBase.TotalBufferSize);
    }

    public override bool CanTimeout
    {
      get
      {
        return true;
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
    /// Loops until aborted. Without writeAll it sleeps until at least 64 bytes are queued, and it
    /// spins while a write is pending. With 70 bytes queued and FlushAll called, one full packet of
    /// 64 is sent, then a 6-byte packet padded with 58 zeros, after which writeAll is false again.
    /// </summary>
    void WriteLoop()
    {
      while (true)
      {
        try
        {
          if (Length < pauseSize && !writeAll)
          {
            WriteStartEvent.WaitOne();
            continue;
          }
          if (writePending) continue;

          int maxByteNumber = pauseSize;

          // Only reachable when writeAll is set, since otherwise a short queue waited above.
          if (Length < pauseSize)
          {
            maxByteNumber = Convert.ToInt32(Length);
            // The previous packet's bytes after the new ones are cleared, so none reach the device.
            Array.Clear(buf, maxByteNumber, pauseSize - maxByteNumber);
            writeAll = false;
            UsbMonitor.OutStr_ThreadSingleBufferAccess++;
					}

          // With full packets the counter reaches 128 on every second packet, so the pause comes
          // before every other packet and the counter restarts at 0.
          doneCounter += maxByteNumber;
          if (doneCounter > pauseSize)
          {
            doneCounter = 0;
            pauseWriteBegin(pauseTime);
            pauseWriteEnd();
          }

          UsbMonitor.OutStr_ThreadNettoBytes += maxByteNumber;
          for (int i = 0; i < maxByteNumber; i++)
          {
            try
            {
              Monitor.Enter(queue);
              buf.SetValue(queue.Dequeue(), i);
            }
            finally { Monitor.Exit(queue); }
          }
          UsbMonitor.OutStr_ThreadTotalBufferAccess++;
          UsbMonitor.OutStr_ThreadBruttoBytes += pauseSize;
          writePending = true;
          Device.WriteData(ref buf, 0, out Status);
          if (Status != (int)USBIOCOM_ERR_CODES.USBIOCOM_ERROR_SUCCESS)
          {
            // Clear runs before errorString is set, since Clear's QuitError would otherwise erase
            // the new message.
            Clear();
            errorString = string.Format("Error WriteData {0}", System.Enum.GetName(typeof(USBIOCOM_ERR_CODES), Status));
          }
        }
        catch (ThreadAbortException)
        {
          errorString = "Thread aborted";
          break;
        }
        catch (Exception ex)
        {
          // Clear is guarded, so a failure inside it cannot escape the thread; the loop continues
          // after storing the message.
          try { Clear(); }
          catch { }
          errorString = ex.Message;
        }
      }
    }

    public override void Flush()
    {
    }

    /// <summary>
    /// Throws and clears any stored error first. It then sets writeAll, wakes the thread and spins
    /// until the queue is empty or WriteTimeout passes. An empty queue means all bytes have been
    /// moved into packets, not that the device has acknowledged them.
    /// </summary>
    public void FlushAll()
    {
      if (IsError())
      {
        Exception ex = new Exception(this.ErrorString);
        QuitError();
				throw ex;
      }
      writeAll = true;
      WriteStartEvent.Set();
			TimeOutSpan toSpan = new TimeOutSpan(WriteTimeout);
      while (!toSpan.Elapsed)
      {
        if (Length == 0)
        {
          return;
        }
      }
	    // On timeout the unsent bytes are discarded before the exception is thrown.
	    Clear();
      throw new Exception("USB write timeout");
    }

    public override int WriteTimeout
    {
      get
      {
        return writeTimeout;
      }
			set
			{
				writeTimeout = value;
			}
    }

    /// <summary>
    /// Returns 0 before Online has created the queue; otherwise it counts bytes not yet copied into
    /// a packet.
    /// </summary>
    public override long Length
    {
      get
      {
        if (queue == null) return 0;
        try
        {
          Monitor.Enter(queue);
          return queue.Count;
        }
        finally { Monitor.Exit(queue); }
      }
    }

    /// <summary>
    /// Always reads as 0, and the setter ignores its value.
    /// </summary>
    public override long Position
    {
      get { return 0; }
			set { }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      throw new Exception("No read access to UsbOutStream!");
    }

    public override long Seek(long offset, System.IO.SeekOrigin origin)
    {
      throw new Exception("No seek in UsbOutStream!");
    }

    public override void SetLength(long value)
    {
      throw new Exception("No SetLength in UsbOutStream!");
    }

    /// <summary>
    /// Negative values reset the pause to the default of 4 ms, and 0 turns the pause off.
    /// </summary>
    public int UsbPackageGabPauseTime
    {
      get
      {
        return pauseTime;
      }
      set
      {
        if (value >= 0) pauseTime = value;
        else pauseTime = defaultPauseTime;
      }
    }

    /// <summary>
    /// Queues buffer[offset] through buffer[offset + count - 1] one byte at a time; if the range
    /// runs past the array, bytes copied before the failing index stay queued.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count)
    {
      // Each Write restarts the pause count, so the first packet after it never pauses.
      doneCounter = 0;
			if (IsError())
			{
				Exception ex = new Exception(this.ErrorString);
				QuitError();
				throw ex;
			}
      for (int i = 0; i < count; i++)
      {
        try
        {
          Monitor.Enter(queue);
          queue.Enqueue(buffer[i + offset]);
        }
        finally { Monitor.Exit(queue); }
      }
      UsbMonitor.OutStr_PendingWriteOrders++;
      UsbMonitor.OutStr_PendingWriteBytes += count;
      WriteStartEvent.Set();
    }
  }

  /// <summary>
  /// Holds the buffer sizes and the one-time device configuration shared by the in and out streams.
  /// </summary>
  public class UsbIoBase
    {
        public const int TotalBufferSize = 65536; // internal buffer is 2^16
        public const int SingleBufferSize = 64; // individual package size
        public const int BufferCount = 5;

        /// <summary>
        /// Static, so one flag covers all streams in the process: after the first Init, later Inits
        /// return at once, and after the first DeInit, later DeInits return at once.
        /// </summary>
        private static bool isInitDone;
        public static bool IsInitDone
        {
            get { return isInitDone; }
            set { isInitDone = value; }
        }

        /// <summary>
        /// Unbind and UnconfigureDevice failures are only logged as warnings, so Close continues to
        /// CloseDevice.
        /// </summary>
        public static void DeInit(USBIOInterface3Class Device)
        {
            if (!IsInitDone) return;
            IsInitDone = false;

            int Status;
            Device.Unbind(out Status);
            if (Status != (int)USBIOCOM_ERR_CODES.USBIOCOM_ERROR_SUCCESS)
                BService.Instance.MessageCollection.AddWarning(
                    string.Format("Error Unbind: {0}", System.Enum.GetName(typeof(USBIOCOM_ERR_CODES), Status)),
                    System.Reflection.MethodInfo.GetCurrentMethod().Name,
                    System.Reflection.Assembly.GetCallingAssembly().FullName);
            Device.UnconfigureDevice(out Status);
            if (Status != (int)USBIOCOM_ERR_CODES.USBIOCOM_ERROR_SUCCESS)
                BService.Instance.MessageCollection.AddWarning(
                    string.Format("Error UnconfigureDevice: {0}", System.Enum.GetName(typeof(USBIOCOM_ERR_CODES), Status)),
                    System.Reflection.MethodInfo.GetCurrentMethod().Name,
                    System.Reflection.Assembly.GetCallingAssembly().FullName);
        }

        /// <summary>
        /// AddInterface is tried up to three times: each failure sleeps 100 ms, the first two are
        /// logged as warnings and the third is rethrown. Then configuration 0 is set and the flag
        /// is raised.
        /// </summary>
        public static void Init(USBIOInterface3Class Device)
        {
            try
            {
                if (IsInitDone) return;
                int Status;
                int erc = 0;
                while (true)
                {
                    try
                    {
                        Device.AddInterface(1, 1, SingleBufferSize, out Status);
                        if (Status != (int)USBIOCOM_ERR_CODES.USBIOCOM_ERROR_SUCCESS)
                            throw new Exception(string.Format("Error AddInterface(1) {0}", System.Enum.GetName(
                                typeof(USBIOCOM_ERR_CODES), Status)));
                        try
                        {
                            // The status of this call is not checked, and any exception it throws
                            // is ignored.
                            Device.UnconfigureDevice(out Status);
                        }
                        catch { }
                        break;
                    }
                    catch (Exception ex)
                    {
                        BService.Instance.Sleep(100);
                        if (++erc > 2) throw ex;
                        BService.Instance.MessageCollection.AddWarning(ex);
                    }
                }
                Device.SetConfiguration(0, out Status);
                if (Status != (int)USBIOCOM_ERR_CODES.USBIOCOM_ERROR_SUCCESS)
                    throw new Exception(string.Format("Error SetConfiguration {0}", System.Enum.GetName(
                        typeof(USBIOCOM_ERR_CODES), Status)));
                IsInitDone = true;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Error while opening USB device: {0}", ex.Message));
            }
        }
  }
}
