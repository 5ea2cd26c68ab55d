/*
 * Manages a USB connection addressed through a COM port. The display name given to the base has
 * the form "USB (COMn)", and the text between the parentheses is kept as the port name. Open logs
 * that it is waiting and adds a UsbChannel for that port, while both id-based Open overloads
 * throw. The Online setter ignores unchanged values, calls Close before going offline and logs
 * when going online.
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
  public class UsbManager : AComManager
  {
    string portName;

    /// <summary>
    /// Port 3 gives the name "USB (COM3)", from which the next constructor extracts "COM3".
    /// </summary>
    public UsbManager(int port, bool online) : this(string.Format("USB (COM{0})", port), online) { }
    public UsbManager(string port, bool online)
      : base(port)
    {
      // A name without "(" makes the index 1 lookup throw IndexOutOfRangeException.
      portName = port.Split('(')[1].Split(')')[0];
      Online = online;
      ParentOnlineDepended = false;
    }
    public UsbManager(string port)
      : this(port, true)
    {
    }

    public override bool Online
    {
      get { return base.Online; }
      set
      {
        // Returning on an unchanged value keeps Close and the allocation log from repeating.
        if (value == base.Online)
          return;

        // Close runs before base.Online is cleared, so going offline still sees Online and writes
        // the release log.
        if (!value)
          Close();
        base.Online = value;
        if (value)
          BService.Instance.MessageCollection.AddLog("USB interface allocated", this);
      }
    }

    public override void Open()
    {
      BService.Instance.MessageCollection.AddLog("Waiting for USB connection", this);
      Add(new UsbChannel(portName));
    }
    public override void Open(uint id)
    {
      throw new Exception("The method or operation is not implemented.");
    }
    public override void Open(string textId)
    {
      throw new Exception("The method or operation is not implemented.");
    }
    /// <summary>
    /// Only logs, and only while base.Online is still true.
    /// </summary>
    public override void Close()
    {
      if (Online)
      {
        BService.Instance.MessageCollection.AddLog("USB interface released", this);
      }
    }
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
        return "UsbManager";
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
