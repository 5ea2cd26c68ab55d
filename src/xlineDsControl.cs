/*
 * Starts, stops and manually triggers a digital scope by writing codes to its Control parameter,
 * and reports the scope state read from its State parameter. Both are sub-entry 0 of those
 * parameters in device[0].
 */
using System;

using Vendor.DriveServiceTool.Abstracts;
using Vendor.DriveServiceTool.Interfaces;

namespace Vendor.DriveServiceTool.xline
{
    [Serializable]
    public class xlineDsControl : ADsControl
    {
        private ISubPara paraState;
        private ISubPara paraControl;

        public xlineDsControl(IParaDevice device)
            : base("Control")
        {
            paraState = device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.State)[0];
            paraControl = device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.Control)[0];
        }

        /// <summary>
        /// Writes 1 to Control. Change detection is switched off for the write and back on in
        /// finally, even when the write throws.
        /// </summary>
        public override void Start()
        {
            ParameterChangesDetectionDisable();
            try
            {
                paraControl.DirectAsDouble = 1;
            }
            finally
            {
                ParameterChangesDetectionEnable();
            }
        }

        /// <summary>
        /// Writes 0 to Control, with change detection off around the write as in Start.
        /// </summary>
        public override void Stop()
        {
            ParameterChangesDetectionDisable();
            try
            {
                paraControl.DirectAsDouble = 0;
            }
            finally
            {
                ParameterChangesDetectionEnable();
            }
        }

        /// <summary>
        /// Writes 2 to Control to trigger the scope manually.
        /// </summary>
        public override void TriggerManually()
        {
            ParameterChangesDetectionDisable();
            try
            {
                paraControl.DirectAsDouble = 2;
            }
            finally
            {
                ParameterChangesDetectionEnable();
            }
        }

        /// <summary>
        /// Rounds the State value to an integer and casts it to DsScopeStates; Enum.ToObject does
        /// not check that the value is a defined member.
        /// </summary>
        public override DsScopeStates State
        {
            get { return (DsScopeStates)(Enum.ToObject(typeof(DsScopeStates), Convert.ToInt32(paraState.DirectAsDouble))); }
        }

        protected override string TypeOfId
        {
            get { return "Digital scope control"; }
        }

        /// <summary>
        /// Refreshes only the State sub-entry; Control is only written here, never read.
        /// </summary>
        public override void Update()
        {
            paraState.Update();
        }
    }
}
