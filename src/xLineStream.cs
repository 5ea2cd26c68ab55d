/*
 * Keeps a parameter's sub-entries as a byte stream and moves ranges of it to and from the device
 * through an xLineChannel. UpdateStream reads a range with ReadParaStream and copies the bytes to
 * the position of the first sub-entry. FlushPara takes the bytes from the first sub-entry up to
 * the end of the last one and sends them with WriteParaStream. Both use the parameter set's id as
 * data set, or -1 outside a set, and retry a failed exchange. The used flag keeps the two copy
 * steps from overlapping on one stream.
 */
using System;
using System.IO;

using Vendor.DriveServiceTool.Abstracts;
using Vendor.DriveServiceTool.Interfaces;

namespace Vendor.DriveServiceTool.xline
{
    [Serializable]
    internal class xLineStream : AParaStream
    {
        /// <summary>
        /// Number of attempts a read or write gets before it is raised as ReadError or WriteError.
        /// </summary>
        private const int ErrorRepeatCount = 2;
        /// <summary>
        /// Pause after each failed attempt, passed to BService.Instance.Sleep.
        /// </summary>
        private const int ErrorWaitTime = 100;

        public enum Errors { ReadError, WriteError }
        
        /// <summary>
        /// Set while UpdateStream or FlushPara moves bytes between the stream and a sub-entry's
        /// position.
        /// </summary>
        private bool used;
        private APara para;

        private xLineChannel com;
        
        public xLineStream(APara para, xLineChannel com)
            : base(para, com.AccessLevel)
        {
            this.com = com;
            this.para = para;
            used = false;
        }
        

        /// <summary>
        /// Sums GetStreamPositionOffset over every sub-parameter, giving the length the stream
        /// takes when rearranged.
        /// </summary>
        private long GetParaStreamLength()
        {
            long length = 0;
            foreach (ASubPara sp in para)
                length += com.GetStreamPositionOffset(sp);
            return length;
        }

        /// <summary>
        /// Does nothing while the stream or the channel is offline. A failed read is logged, paused
        /// on and followed by a ping. A failing ping ends the retries at once; otherwise the read
        /// is tried again, for at most two attempts. Both endings raise ReadError with the last
        /// exception's message.
        /// </summary>
        public override void UpdateStream(int subId, int subParaCount, bool rearrange)
        {
            if (!Online || !com.Online) return;
                
            int i = 0; 

            // Rearranging first resizes the stream to the summed length of all sub-parameters.
            if (rearrange)
                SetLength(GetParaStreamLength());
            
            int dataSet = -1;
            if (para.Parent is AParaSet) dataSet = Convert.ToInt32(((AParaSet)para.Parent).Id); 
            
            byte[] data = null;

            while (true)
            {
                try
                {
                    com.ReadParaStream(dataSet, para.Id, Convert.ToUInt32(subId), Convert.ToUInt32(subParaCount), ref data);
                    break;
                }
                catch (Exception e)
                {
                    BService.Instance.MessageCollection.AddWarning(e);
                    BService.Instance.Sleep(ErrorWaitTime);
                    bool forceBreak = false;
                    try
                    {
                        com.Ping();
                    }
                    catch
                    {
                        forceBreak = true;
                    }
                    if (++i >= ErrorRepeatCount || forceBreak)
                        throw new xLineException(Errors.ReadError, para, e.Message);
                }
            }
            // Checked after the network read, so the guard covers only the seek and copy into
            // the stream. It is checked before the try, so a refused call leaves the other call's
            // flag set.
            if (used)
                throw new Exception("Forbidden simultaneously use of functions \"Update\" and \"Flush\" in Stream " + this.GetType().ToString());
            used = true;
            try
            {
                // Received bytes are written from the stream position of sub-entry subId onward.
                Seek(((ASubPara)para[Convert.ToUInt32(subId)]).StreamPos, SeekOrigin.Begin);
                Write(data, 0, data.Length);
            }
            finally
            {
                used = false;
            }
        }

        /// <summary>
        /// Copies the bytes of subParaCount sub-entries starting at subId out of the stream and
        /// sends them in one write. For subId 2 and a count of 3, the range runs from the position
        /// of sub-entry 2 to the position of sub-entry 4 plus its offset.
        /// </summary>
        public override void FlushPara(int subId, int subParaCount)
        {
            if (!Online) return;
            // Set only when this call takes the guard, so a refused call leaves the other call's
            // flag set.
            bool guarded = false;
            try
            {
                int dataSet = -1;
                if (para.Parent is AParaSet) dataSet = Convert.ToInt32(((AParaSet)para.Parent).Id); 
            
                
                if (used)
                    throw new Exception("Forbidden simultaneously use of functions \"Update\" and \"Flush\" in Stream " + this.GetType().ToString());
                used = guarded = true;

                Seek(((ASubPara)para[Convert.ToUInt32(subId)]).StreamPos, SeekOrigin.Begin);

                ASubPara last = (ASubPara)para[Convert.ToUInt32(subId + subParaCount - 1)];
                long dataLength = last.StreamPos + com.GetStreamPositionOffset(last);

                int subDataLength = Convert.ToInt32(dataLength - Position);
                byte[] subData = new byte[subDataLength];
                Read(subData, 0, subDataLength);

                // A failed write is logged and paused on, then tried again up to ErrorRepeatCount
                // attempts in all, with no ping between them.
                int i = 0;
                while (true)
                {
                    try
                    {
                        com.WriteParaStream(dataSet, para.Id, Convert.ToUInt32(subId), subData);
                        break;
                    }
                    catch (Exception e)
                    {
                        BService.Instance.MessageCollection.AddWarning(e);
                        BService.Instance.Sleep(ErrorWaitTime);
                        if (++i >= ErrorRepeatCount)
                            throw new xLineException(Errors.WriteError, para, e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                // Every error pauses once more; errors that already implement IException are
                // logged and rethrown, others are logged and rethrown as WriteError.
                BService.Instance.Sleep(ErrorWaitTime);
                if (e is IException)
                {
                    
                    BService.Instance.MessageCollection.AddWarning(e);
                    throw e;
                }

                xLineException exc = new xLineException(Errors.WriteError, para, e.Message);
                BService.Instance.MessageCollection.AddWarning((IException)exc);
                throw exc;
            }
            finally
            {
                if (guarded)
                    used = false;
            }
        }
    }
}
