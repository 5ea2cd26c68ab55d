/*
 * Exposes the digital scope's trigger settings, held as sub-parameters of the device's first
 * element, through the ADsTrigger properties. Each getter reads a sub-parameter's DirectAsDouble
 * and converts it. Each setter writes between ParameterChangesDetectionDisable and
 * ParameterChangesDetectionEnable, with the re-enable in a finally so a failing write does not
 * leave detection off. The trigger signal is stored as three numbers and turned back into a signal
 * by the IDsSignals given at construction.
 */
using System;
using Vendor.DriveServiceTool.Abstracts;
using Vendor.DriveServiceTool.Interfaces;

namespace Vendor.DriveServiceTool.xline
{
    [Serializable()]
    public class xlineDsTrigger : ADsTrigger
    {
        ISubPara TrigWhat;
        ISubPara TrigId;
        ISubPara TrigSubId;
        ISubPara TrigMode;
        ISubPara TrigLevel;
        ISubPara PreTrig;
        ISubPara TrigBit;
        ISubPara TrigBitEn;
        IDigitalScope scope;
        IDsSignals signals;

        /// <summary>
        /// Takes the first entry of each trigger parameter id on device[0] and finds the device's
        /// digital scope, which PreTriggerTime needs.
        /// </summary>
        public xlineDsTrigger(IParaDevice device,IDsSignals Signals)
            : base("Trigger")
        {
            signals = Signals;
            TrigWhat = device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.TrigWhat)[0];
            TrigId = device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.TrigID)[0];
            TrigSubId = device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.TrigSubId)[0];
            TrigMode = device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.TrigMode)[0];
            TrigLevel = device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.TrigLevel)[0];
            PreTrig = device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.PreTrig)[0];
            TrigBit = device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.TrigBit)[0];
            TrigBitEn = device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.TrigBitEn)[0];
            scope = device.SearchFirst(typeof(IDigitalScope)) as IDigitalScope;
        }

        public override ISignal Signal
        {
            get
            {
                // TrigWhat holds the DsSignalTypes value as a number; id, sub-id and type together
                // select the signal through signals.IdToSignal.
                return signals.IdToSignal(Convert.ToInt32(TrigId.DirectAsDouble), Convert.ToInt32(TrigSubId.DirectAsDouble),
                    (DsSignalTypes)Enum.ToObject(typeof(DsSignalTypes), Convert.ToInt32(TrigWhat.DirectAsDouble)));
            }
            set
            {
                // The id, sub-id and type are three separate writes under one disabled detection
                // span.
                ParameterChangesDetectionDisable();
                try
                {
                    TrigId.DirectAsDouble = Convert.ToDouble(value.Id);
                    TrigSubId.DirectAsDouble = Convert.ToDouble(value.SubId);
                    TrigWhat.DirectAsDouble = (int)value.Type;
                }
                finally
                {
                    ParameterChangesDetectionEnable();
                }
            }
        }

        public override DsTriggerModes Mode
        {
            get
            {
                // Enum.ToObject does not check the number, so a stored value with no named
                // DsTriggerModes member comes back as that raw value.
                return (DsTriggerModes)Enum.ToObject(typeof(DsTriggerModes), Convert.ToInt32(TrigMode.DirectAsDouble));
            }
            set
            {
                ParameterChangesDetectionDisable();
                try
                {
                    TrigMode.DirectAsDouble = (int)value;
                }
                finally
                {
                    ParameterChangesDetectionEnable();
                }
            }
        }

        public override double Level
        {
            get
            {
                return TrigLevel.DirectAsDouble;
            }
            set
            {
                ParameterChangesDetectionDisable();
                try
                {
                    TrigLevel.DirectAsDouble = value;
                }
                finally
                {
                    ParameterChangesDetectionEnable();
                }
            }
        }

        public override double PreTriggerTime
        {
            get
            {
                // PreTrig is a percentage of the scope's recording time: with RecordingTime 0.2
                // and PreTrig 25, the result is 0.2 / 100 * 25 = 0.05.
                return scope.Time.RecordingTime / 100.0 * PreTrig.DirectAsDouble;
            }
            set
            {
                ParameterChangesDetectionDisable();
                try
                {
                    // This is the inverse of the getter: 0.05 / 0.2 * 100 gives 25. A
                    // RecordingTime of zero gives an infinite or NaN percentage.
                    PreTrig.DirectAsDouble = value / scope.Time.RecordingTime * 100.0;
                }
                finally
                {
                    ParameterChangesDetectionEnable();
                }
            }
        }
        
        public override double PreTrigger
        {
            get
            {
                return PreTrig.DirectAsDouble;
            }
            set
            {
                ParameterChangesDetectionDisable();
                try
                {
                    // Writes the percentage as given, unlike PreTriggerTime, which converts from a
                    // time.
                    PreTrig.DirectAsDouble = value;
                }
                finally
                {
                    ParameterChangesDetectionEnable();
                }
            }
        }

        public override int TriggerBit
        {
            get
            {
                int ret = Convert.ToInt32(TrigBit.DirectAsDouble);
                // A stored -1 is reported as bit 0, so callers never see -1.
                if (ret == -1)
                {
                    return 0;
                }
                return ret;
            }
            set
            {
                ParameterChangesDetectionDisable();
                try
                {
                    TrigBit.DirectAsDouble = Convert.ToDouble(value);
                }
                finally
                {
                    ParameterChangesDetectionEnable();
                }
            }
        }

        public override bool BitTriggerMode
        {
            get
            {
                // Any non-zero stored value counts as enabled; the setter writes only 1 or 0.
                return TrigBitEn.DirectAsDouble != 0;
            }
            set
            {
                ParameterChangesDetectionDisable();
                try
                {
                    if (value)
                    {
                        TrigBitEn.DirectAsDouble = 1;
                    }
                    else
                    {
                        TrigBitEn.DirectAsDouble = 0;
                    }
                }
                finally
                {
                    ParameterChangesDetectionEnable();
                }
            }
        }

        public override bool CanBitTrigger
        {
            get
            {
                return true;
            }
        }

        public override IDsSignals SignalSelection
        {
            get
            {
                return signals;
            }
        }

        public override void Update()
        {
            // Each listed sub-parameter is refreshed through its own Update call, one after
            // another.
            TrigWhat.Update();
            TrigId.Update();
            TrigMode.Update();
            TrigLevel.Update();
            PreTrig.Update();
            TrigBit.Update();
        }

        protected override string TypeOfId
        {
            get
            {
                return "Digital scope trigger";
            }
        }
    }
}
