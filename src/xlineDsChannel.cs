using System;
using System.Text;
using Vendor.DriveServiceTool.Abstracts;
using Vendor.DriveServiceTool.Interfaces;

namespace Vendor.DriveServiceTool.xline
{
    [Serializable]
    public class xlineDsChannel:ADsChannel
    {
        ISubPara ChannelWhat;
        ISubPara ChannelId;
        ISubPara ChannelSubId;
        ISubPara ChannelVal;
        IDsSignals signals;
        ISubPara RecordSize;
        ISubPara RecBlock;
        ISubPara RecChannel;
        IPara RecData;
        IPara ChannelEn;
        ISubPara yAxis;

        /// <summary>
        /// The number of samples the device returns per RecData block; Stream computes the block
        /// count from it.
        /// </summary>
        private static int blockSize = 128;


        /// <summary>
        /// Gets/sets the given signal. The Id of the parameter that determines the type of the processed signal.
        /// </summary>
        /// <value></value>
        /// <returns>The signal.</returns>
        public override ISignal Signal
        {
            get
            {
                ISignal signal = null;
                try
                {
                    // The signal is resolved from the three per-channel parameters: id, sub-id and
                    // signal type.
                    signal = signals.IdToSignal((int)ChannelId.DirectAsDouble,
                        (int)ChannelSubId.DirectAsDouble,
                        (DsSignalTypes)Enum.ToObject(typeof(DsSignalTypes), Convert.ToInt32(ChannelWhat.DirectAsDouble)));
                }
                catch (Exception e)
                {
                    // Any lookup or conversion failure is logged, and the property returns null
                    // instead of throwing.
                    BService.Instance.MessageCollection.AddLog(e);
                }
                return signal;
            }
            set
            {
                // All three parameters are written while change detection is disabled, and it is
                // re-enabled even if a write throws.
                ParameterChangesDetectionDisable();
                try
                {
                    ChannelWhat.DirectAsDouble = (int)value.Type;
                    ChannelId.DirectAsDouble = Convert.ToDouble(value.Id);
                    ChannelSubId.DirectAsDouble = Convert.ToDouble(value.SubId);
                }
                finally
                {
                    ParameterChangesDetectionEnable();
                }
            }
        }


        /// <summary>
        /// Provides read access to whether the channel's signal would access the "right" (i.e. second) vertical axis of the scope display.
        /// </summary>
        /// <value>True when the right vertical axis can/will be used for display of the given channel, false otherwise.</value>
        public override bool RightAxis
        {
            get
            {

                // Any value above 0 counts as the right axis; the setter only ever writes 1 or 0.
                return yAxis.DirectAsDouble > 0;
            }
            set
            {
                ParameterChangesDetectionDisable();
                try
                {
                    if (value)
                    {
                        yAxis.DirectAsDouble = 1;
                    }
                    else
                    {
                        yAxis.DirectAsDouble = 0;
                    }
                }
                finally
                {
                    ParameterChangesDetectionEnable();
                }
            }
        }

        /// <summary>
        /// Gets/sets if the scope channel is active or not. If the device's scope is running this value will call the gateway.
        /// </summary>
        public override bool On
        {
            get
            {
                // ChannelEn is a list parameter indexed by this channel's Id, not by channelIndex.
                return (Convert.ToInt32(ChannelEn[this.Id].DirectAsDouble) != 0);
            }
            set
            {
                ParameterChangesDetectionDisable();
                try
                {
                    if (value)
                    {
                        ChannelEn[this.Id].DirectAsDouble = 1;
                    }
                    else
                    {
                        ChannelEn[this.Id].DirectAsDouble = 0;
                    }
                }
                finally
                {
                    ParameterChangesDetectionEnable();
                }
            }
        }

        /// <summary>
        /// Return (if available) the current channel's value. If no device is connected or no signal selected it returns allways 0.
        /// </summary>
        public override double Value
        {
            get { return ChannelVal.DirectAsDouble; }
        }

        /// <summary>
        /// Provides read-access to the respective single signal collection.
        /// </summary>
        public override IDsSignals SignalSelection
        {
            get
            {
                return signals;
            }
        }

        /// <summary>
        /// Generates a new DS-Channel. Collects several ISubPara to handle the stream.
        /// </summary>
        /// <param name="device">the device this channel belongs to</param>
        /// <param name="Signals">The configured signal-collection</param>
        /// <param name="channelIndex">index of channel-view</param>
        public xlineDsChannel(IParaDevice device, IDsSignals Signals, UInt32 channelIndex)
            : base(channelIndex)
        {
            signals = Signals;
            // Per-channel parameters are taken at channelIndex. RecordSize, RecChannel, RecBlock
            // and RecData are shared by all channels.
            ChannelWhat = device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.ChannelWhat)[channelIndex];
            ChannelId = device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.ChannelId)[channelIndex];
            ChannelSubId = device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.ChannelSubId)[channelIndex];
            ChannelVal = device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.ChannelVal)[channelIndex];
            yAxis = device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.yAxis)[channelIndex];
            RecordSize = device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.RecordSize)[(uint)0];
            RecChannel = device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.RecAddress)[(uint)0];
            // Parameter 1615 holds both the record channel (index 0) and the block number (index
            // 1).
            RecBlock = device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.RecAddress)[(uint)1];
            RecData = device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.RecData);
            ChannelEn = device[0].Parameter((uint)xlineDigitalScope.ScopeParaIds.ChannelEn);

            // A channel whose parameters do not resolve to a known signal is switched off on the
            // device.
            if(null == Signal)
            {
                On = false;
            }
        }

        #region Events blockSize=128

        /// <summary>
        /// Event for all triggered subscribers and subscription implementation.
        /// </summary>
        public override event StartScope StartTransientRead;
        /// <summary>
        /// Event for all triggered subscribers and subscription implementation
        /// </summary>
        public override event ProgressScope ProgressTransientRead;
        /// <summary>
        /// Event for all triggered subscribers and subscription implementation
        /// </summary>
        public override event EndScope EndTransientRead;

        /// <summary>
        /// Checks for every event registered if there are subscribers. 
        /// Throws a warning-Exception if there is some active subscriber.
        /// </summary>	
        public override void CheckEvents()
        {
            if (null != StartTransientRead)
            {
                BService.Instance.MessageCollection.AddWarning("Event StartTransientRead active", this);
            }
            if (null != ProgressTransientRead)
            {
                BService.Instance.MessageCollection.AddWarning("Event ProgressTransientRead active", this);
            }
            if (null != EndTransientRead)
            {
                BService.Instance.MessageCollection.AddWarning("Event EndTransientRead active", this);
            }
            base.CheckEvents();
        }

        #endregion

        /// <summary>
        /// This method gets the samples of passive channel. SIZE=(Max-Min)/Incr must be converted into a dobule-array of SIZE.
        /// It is critical to that value, since the values doesn't have to be in the range of id's or subindexes.
        /// If there is no signal, no values are in the returned array.
        /// </summary>
        /// <returns>the double array</returns>
        public override double[] Stream
        {
            get
            {
                ParameterChangesDetectionDisable();
                try
                {
                    // Signal is read again here, so the signal type is looked up from the device
                    // parameters at the time of the read. No signal gives no values.
                    ISignal signal = Signal;
                    if (null == signal)
                    {
                        return new double[0];
                    }
                    switch (signal.Type)
                    {
                        case DsSignalTypes.i61131:
                            throw new Exception("Sorry, feature \"recording of IEC61131 variables\" is actually under construction!");

                        case DsSignalTypes.parameter:
                        case DsSignalTypes.channel:
                        default:

                            DsSignalValueTypes valueType;
                            valueType = signal.ValueType;

                            int sampleCount;
                            // RecordSize is shared by all channels (sub-parameter 0).
                            // Convert.ToInt32 rounds the double and throws OverflowException
                            // outside the int range.
                            sampleCount = Convert.ToInt32(RecordSize.DirectAsDouble);
                            
                            double[] values = new double[sampleCount];

                            //special case anouncement of begin
                            if (null != StartTransientRead)
                            {
                                StartTransientRead(this);
                            }
                            //special case anouncement of begin end

                            uint valueIndex = 0;

                            // The channel number must be written before any block is requested, so
                            // that RecData delivers this channel's samples.
                            RecChannel.DirectAsDouble = Convert.ToDouble(this.Id);
                            // This rounds up to whole blocks. Example: 300 samples with blockSize
                            // 128 gives 2 blocks plus a remainder of 44, so 3 blocks. The last
                            // block reads only 44 values, because counter stops the inner loop.
                            int blockCount = sampleCount / blockSize;
                            if (sampleCount % blockSize > 0)
                            {
                                blockCount ++;
                            }
                            int counter = 0;
                            for (int j = 0; j < blockCount; j++)
                            {
                                //special case anouncement of progress
                                if (null != ProgressTransientRead)
                                {
                                    // Integer percentage from block indices. With 3 blocks it
                                    // reports 0, 33 and 66, and never 100.
                                    ProgressTransientRead(j * 100 / blockCount, this);
                                }
                                //special case anouncement of progress end
                                RecBlock.DirectAsDouble = Convert.ToDouble(j);
                                // RecBlock has to be set before this Update, so that the fetched
                                // RecData holds block j.
                                RecData.Update();
                            // z indexes within the current block (0..127), while counter and valueIndex
                            // run over the whole record.
                            for (uint z = 0; (z < blockSize) && (counter < sampleCount); z++, counter++)
                            {
                                switch (valueType)
                                {
                                    case DsSignalValueTypes.Signed8:
                                    case DsSignalValueTypes.Signed16:
                                    case DsSignalValueTypes.Signed32:

                                        // The value is rounded to an int, and its four bytes are
                                        // reinterpreted as the declared value type. Signed types
                                        // keep the number as it is.
                                        values[valueIndex++] = BitConverter.ToInt32(BitConverter.GetBytes(Convert.ToInt32(RecData[z].AsDouble)), 0); break;
                                    case DsSignalValueTypes.Unsigned8:
                                    case DsSignalValueTypes.Unsigned16:
                                    case DsSignalValueTypes.Unsigned32:
                                        // A negative int becomes its 32-bit unsigned equivalent.
                                        // Example: -1 becomes 4294967295.
                                        values[valueIndex++] = BitConverter.ToUInt32(BitConverter.GetBytes(Convert.ToInt32(RecData[z].AsDouble)), 0); break;
                                    case DsSignalValueTypes.Float32:
                                        // The int's bit pattern is read as an IEEE
                                        // single-precision float, not converted numerically.
                                        values[valueIndex++] = BitConverter.ToSingle(BitConverter.GetBytes(Convert.ToInt32(RecData[z].AsDouble)), 0); break;
                                    default:
                                        throw new Exception("Invalid or none signal value type defined!");
                                }
                            }
                            }

                            //special case anouncement of end: only when time intensive methods with ProgressTransientRead was called
                            if (null != EndTransientRead)
                            {
                                // This is raised only after all blocks were read. If an exception
                                // occurs midway, Start is raised without a matching End.
                                EndTransientRead(this);
                            }
                            //special case anouncement of end end


                            // An empty record gives an empty result.
                            double[] result = new double[Math.Max(values.Length - 1, 0)];
                            for (int j = 0; j < values.Length - 1; j++)
                            {
                                // The first recorded sample is dropped, so the result has
                                // RecordSize - 1 entries. Example: 300 recorded values give 299.
                                result[j] = values[j + 1];
                            }
                            return result;
                    }
                }
                finally
                {
                    // Change detection is re-enabled on every exit path, including the exceptions
                    // thrown above.
                    ParameterChangesDetectionEnable();
                }
            }
        }

        /// <summary>
        /// This adds a parameter into dm. No updates for parameters!!!
        /// </summary>
        public override void Update()
        {
            // ChannelSubId, yAxis and ChannelEn are not refreshed here.
            ChannelWhat.Update();
            ChannelId.Update();
            ChannelVal.Update();
            RecordSize.Update();
            RecBlock.Update();
            RecChannel.Update();
            RecData.Update();
        }


        protected override string TypeOfId
        {
            get
            {
                return "Digital scope channel";
            }
        }
    }
}
