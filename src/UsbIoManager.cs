/*
 * Manages the USB channel that pairs a UsbInStream and a UsbOutStream for one device index, with
 * both streams reporting to one UsbIoMonitor. Going online first runs UsbPing, which throws when
 * no device enumerates, and logs the allocation. Open(id) pings again, builds both streams, keeps
 * the out stream for the packet pause setting and adds the channel. Going offline calls Close,
 * which only writes a release log while still online.
 */
using System;
using Vendor.DriveServiceTool.Abstracts;
using Vendor.DriveServiceTool.Interfaces;
using System.Drawing;
using System.Windows.Forms;
using System.Resources;

namespace Vendor.DriveServiceTool.xline
{
  [Serializable]
  public class UsbIoManager : AComManager
  {
    private UsbIoMonitor UsbMonitor;

    public UsbIoMonitor CommunicationMonitor
    {
      get { return UsbMonitor; }
    }

    public UsbIoManager()
      : this(true)
    {
    }

    public UsbIoManager(bool online)
      : base("USB")
    {
      UsbMonitor = new UsbIoMonitor();
      // Setting false first runs Close and clears base.Online before the requested state is
      // applied.
      Online = false;
      Online = online;
      ParentOnlineDepended = false;
    }

    public override bool Online
    {
      get { return base.Online; }
      set
      {
        if (value)
        {
          if (!Online)
          {
            // Connect throws when no device is found, so base.Online stays false and nothing is
            // logged.
            Connect();
            BService.Instance.MessageCollection.AddLog("Interface allocated", this);
          }
          base.Online = value;
        }
        else
        {
          Close();
          base.Online = value;
        }
      }
    }

    private void Connect()
    {
      UsbPing();
    }

    /// <summary>
    /// A temporary COM object enumerates devices registered under the given interface GUID and is
    /// closed again; a count of zero throws the resource error message.
    /// </summary>
    public static void UsbPing()
    {
      USBIOCOMLib.USBIOInterface3Class Device = new USBIOCOMLib.USBIOInterface3Class();
      int count;
      Device.EnumerateDevices("{325ddf96-938c-11d3-9e34-0080c82727f4}", out count);
      Device.CloseDevice();
      if (count == 0)
      {
        throw new Exception(Resource1.Error_NoUSBdriveAvailable);
      }
    }

    public override void Open()
    {
      Open(0);
    }

    /// <summary>
    /// Forwards to the out stream, so it can be used only after Open(uint) has assigned outStream.
    /// </summary>
    public int UsbPackageGabPauseTime
    {
      get { return outStream.UsbPackageGabPauseTime; }
      set { outStream.UsbPackageGabPauseTime = value; }
    }

    UsbOutStream outStream;

    public override void Open(uint id)
    {
      Connect();
      // The id must fit in an int, since Convert.ToInt32 throws OverflowException for values above
      // int.MaxValue.
      Add(new UsbIoChannel(new UsbInStream(Convert.ToInt32(id), UsbMonitor), outStream = new UsbOutStream(Convert.ToInt32(id), UsbMonitor)));
      BService.Instance.MessageCollection.AddLog("USB interface opened", this);
    }

    public override void Open(string textId)
    {
      // uint.Parse throws on text that is not a non-negative integer.
      Open(uint.Parse(textId));
    }

    public override void Close()
    {
      if (Online)
      {
        BService.Instance.MessageCollection.AddLog("USB interface released", this);
      }
    }

    /// <summary>
    /// Each access builds a new ResourceManager and returns the resource image stored under the
    /// manager's name.
    /// </summary>
    static Image icon
    {
      get
      {
        System.Resources.ResourceManager resMgr = new System.Resources.ResourceManager(
          "Vendor.DriveServiceTool.xline.Resource1",
          typeof(Resource1).Assembly);

        return (System.Drawing.Image)resMgr.GetObject(name);
      }
    }
    static string name
    {
      get
      {
        return "UsbIoManager";
      }
    }

    public override string Name
    {
      get
      {
        return name;
      }
    }
    public override Image Icon
    {
      get
      {
        return icon;
      }
    }

  }
}
