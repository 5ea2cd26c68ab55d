/*
 * Holds a set of integer counters for a USB link, split into an outgoing group (outStr_ fields)
 * and an incoming group (inStr_ fields), and makes each one readable and writable through a
 * matching public property. The class never counts anything itself: callers change the values
 * through the setters. Its only built-in behaviour is the Reset trigger, which zeroes every
 * counter at once. The [Serializable] mark lets the whole set of counter fields be serialized as
 * one object.
 */
using System;
using Vendor.DriveServiceTool.Interfaces;
using Vendor.DriveServiceTool.Abstracts;

namespace Vendor.DriveServiceTool.xline
{
  [Serializable]
  public class UsbIoMonitor
  {
    /// <summary>
    /// Outgoing-side counters, ten in all; each starts at 0 and changes only through its property
    /// setter or ResetMonitor.
    /// </summary>
    private int outStr_ConstructorCall = 0;
    private int outStr_DeviceAssignment = 0;
    private int outStr_WriteComplete = 0;
    private int outStr_WriteStatusAvailable = 0;
    private int outStr_ThreadSingleBufferAccess = 0;
    private int outStr_ThreadTotalBufferAccess = 0;
    private int outStr_ThreadNettoBytes = 0;
    private int outStr_ThreadBruttoBytes = 0;
    private int outStr_PendingWriteOrders = 0;
    private int outStr_PendingWriteBytes = 0;

    /// <summary>
    /// Incoming-side counters, seven in all, kept the same way as the outgoing group.
    /// </summary>
    private int inStr_ConstructorCall = 0;
    private int inStr_DeviceAssignment = 0;
    private int inStr_ReadComplete = 0;
    private int inStr_IncommingBytes = 0;
    private int inStr_DiscardedBytes = 0;
    private int inStr_ReadOrders = 0;
    private int inStr_ReadedBytes = 0;

    /// <summary>
    /// Acts as a write-only trigger: assigning true clears every counter, and reading it never
    /// reports a pending reset.
    /// </summary>
    public bool Reset
    {
      get
      {
        // Always false, so copying this property's value onto another monitor never resets that
        // monitor.
        return false;
      }
      set
      {
        // Assigning false is ignored; it neither undoes a reset nor blocks a later one.
        if (value)
        {
          this.ResetMonitor();
        }
      }
    }

    /// <summary>
    /// Sets all seventeen counters back to 0 in one pass. Any counter field added to the class must
    /// also be cleared here, or Reset will leave it at its old value.
    /// </summary>
    private void ResetMonitor()
    {
      this.outStr_ConstructorCall = 0;
      this.outStr_DeviceAssignment = 0;
      this.outStr_WriteComplete = 0;
      this.outStr_WriteStatusAvailable = 0;
      this.outStr_ThreadSingleBufferAccess = 0;
      this.outStr_ThreadTotalBufferAccess = 0;
      this.outStr_ThreadNettoBytes = 0;
      this.outStr_ThreadBruttoBytes = 0;
      this.outStr_PendingWriteOrders = 0;
      this.outStr_PendingWriteBytes = 0;

      this.inStr_ConstructorCall = 0;
      this.inStr_DeviceAssignment = 0;
      this.inStr_ReadComplete = 0;
      this.inStr_IncommingBytes = 0;
      this.inStr_DiscardedBytes = 0;
      this.inStr_ReadOrders = 0;
      this.inStr_ReadedBytes = 0;
    }

    /// <summary>
    /// Each property below passes straight through to its field: the setter stores any int,
    /// including negative values, with no check and no notification.
    /// </summary>
    public int OutStr_ConstructorCall
    {
      get
      {
        return this.outStr_ConstructorCall;
      }
      set
      {
        this.outStr_ConstructorCall = value;
      }
    }

    public int OutStr_DeviceAssignment
    {
      get
      {
        return this.outStr_DeviceAssignment;
      }
      set
      {
        this.outStr_DeviceAssignment = value;
      }
    }

    public int OutStr_WriteComplete
    {
      get
      {
        return this.outStr_WriteComplete;
      }
      set
      {
        this.outStr_WriteComplete = value;
      }
    }

    public int OutStr_WriteStatusAvailable
    {
      get
      {
        return this.outStr_WriteStatusAvailable;
      }
      set
      {
        this.outStr_WriteStatusAvailable = value;
      }
    }

    public int OutStr_ThreadSingleBufferAccess
    {
      get
      {
        return this.outStr_ThreadSingleBufferAccess;
      }
      set
      {
        this.outStr_ThreadSingleBufferAccess = value;
      }
    }

    public int OutStr_ThreadTotalBufferAccess
    {
      get
      {
        return this.outStr_ThreadTotalBufferAccess;
      }
      set
      {
        this.outStr_ThreadTotalBufferAccess = value;
      }
    }

    public int OutStr_ThreadNettoBytes
    {
      get
      {
        return this.outStr_ThreadNettoBytes;
      }
      set
      {
        this.outStr_ThreadNettoBytes = value;
      }
    }

    public int OutStr_ThreadBruttoBytes
    {
      get
      {
        return this.outStr_ThreadBruttoBytes;
      }
      set
      {
        this.outStr_ThreadBruttoBytes = value;
      }
    }

    public int OutStr_PendingWriteOrders
    {
      get
      {
        return this.outStr_PendingWriteOrders;
      }
      set
      {
        this.outStr_PendingWriteOrders = value;
      }
    }

    public int OutStr_PendingWriteBytes
    {
      get
      {
        return this.outStr_PendingWriteBytes;
      }
      set
      {
        this.outStr_PendingWriteBytes = value;
      }
    }

    /// <summary>
    /// The incoming properties follow the same pass-through pattern as the outgoing ones above.
    /// </summary>
    public int InStr_ConstructorCall
    {
      get
      {
        return this.inStr_ConstructorCall;
      }
      set
      {
        this.inStr_ConstructorCall = value;
      }
    }

    public int InStr_DeviceAssignment
    {
      get
      {
        return this.inStr_DeviceAssignment;
      }
      set
      {
        this.inStr_DeviceAssignment = value;
      }
    }

    public int InStr_ReadComplete
    {
      get
      {
        return this.inStr_ReadComplete;
      }
      set
      {
        this.inStr_ReadComplete = value;
      }
    }

    public int InStr_IncommingBytes
    {
      get
      {
        return this.inStr_IncommingBytes;
      }
      set
      {
        this.inStr_IncommingBytes = value;
      }
    }

    public int InStr_DiscardedBytes
    {
      get
      {
        return this.inStr_DiscardedBytes;
      }
      set
      {
        this.inStr_DiscardedBytes = value;
      }
    }

    public int InStr_ReadOrders
    {
      get
      {
        return this.inStr_ReadOrders;
      }
      set
      {
        this.inStr_ReadOrders = value;
      }
    }

    public int InStr_ReadedBytes
    {
      get
      {
        return this.inStr_ReadedBytes;
      }
      set
      {
        this.inStr_ReadedBytes = value;
      }
    }
  }
}
