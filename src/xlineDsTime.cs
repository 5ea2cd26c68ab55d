/*
 * Exposes the digital scope's sampling time, recording time and base sampling time as doubles,
 * read from two parameters on device element 0. Values are scaled by 1000 between the properties
 * and the parameters. Each write is bracketed by ParameterChangesDetectionDisable and
 * ParameterChangesDetectionEnable.
 */
using System;
using Vendor.DriveServiceTool.Interfaces;
using Vendor.DriveServiceTool.Abstracts;

namespace Vendor.DriveServiceTool.xline
{
  [Serializable]
  public class xlineDsTime : ADsTime
  {
    #region Members
    /**
    *
    * \ingroup ADsTime ADsTime
    * @{
    */
    private IPara Time;
    private IPara ScopeTS;

    /**
     * @}
     */
    #endregion
    #region CTOR
    /**
    * \brief   CTOR
    */
    public xlineDsTime(IParaDevice device)
      : base("Time")
    {
      this.Time = device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.Time);
      this.ScopeTS = device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.ScopeTS);
    }
    #endregion
    #region Interface
    #region from IDsTime
    /**
     * \brief    2015-02-17 [BugID=69221]   The DriveScope issues a PCD.WriteReq for parameter 21.05 Sampling Time on trace output.
     */
    public override double SamplingTime
    {
      get
      {
        // Subparameter 0 of Time holds the sampling time in thousandths of the property's unit;
        // for example, a stored 250 reads as 0.25.
        return this.Time[0].DirectAsDouble / 1000.0;
      }
      set
      {
        // Detection is re-enabled in finally, so it is switched back on even if the write throws.
        this.ParameterChangesDetectionDisable();

        try
        {
          // Scaled up by 1000; for example, 0.002 is written as 2.
          this.Time[0].DirectAsDouble = value * 1000.0;
        }
        finally
        {
          this.ParameterChangesDetectionEnable();
        }
      }
    }

    public override double RecordingTime
    {
      get
      {
        // Subparameter 1 of Time holds the recording time, with the same scaling as the sampling
        // time.
        return this.Time[1].DirectAsDouble / 1000.0;
      }
      set
      {
        this.ParameterChangesDetectionDisable();

        try
        {
          this.Time[1].DirectAsDouble = value * 1000.0;
        }
        finally
        {
          this.ParameterChangesDetectionEnable();
        }
      }
    }

    /**
     * \brief    2015-02-19 [Parameter300]
     */
    public override double BaseSamplingTime
    {
      get
      {
        // Read-only; the base sampling time comes from ScopeTS and has no setter here.
        return this.ScopeTS[0].DirectAsDouble / 1000.0;
      }
    }

    /**
     * @}
     */
    #endregion
    #region from ADsTime
    protected override string TypeOfId
    {
      get
      {
        return "Digital scope time";
      }
    }
    #endregion
    #region from IDmObject
    public override void Update()
    {
      // Refreshes both parameters that the three time properties read.
      this.Time.Update();
      this.ScopeTS.Update();
    }
    #endregion
    #endregion
  }
}
