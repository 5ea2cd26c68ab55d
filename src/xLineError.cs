/*
 * Builds a device error record from nine consecutive sub-entries of a parameter, starting at a
 * given index. All values are read once, in the constructor. Numbers are truncated to uint, and
 * cause and remedy are translated when a dictionary is given.
 */
using System;

using Vendor.DriveServiceTool.Abstracts;
using Vendor.DriveServiceTool.Interfaces;

namespace Vendor.DriveServiceTool.xline
{
    internal class xLineError : ADeviceError
    {
        public enum ErrorParaSubId
        {
            Cause = 0,
            Remedy = 1,
            Id = 2,
            Location = 3,
            Time = 4,
            CommentId = 5,
            CommentText = 6,
            SourceLine = 7,
            SourceFile = 8
        }
        private IPara para;
        private int startIndex;

        private uint id;
        private uint subId;
        private string description = "";
        private string remedy = "";
        private uint timeStamp;
        private string info = "";
        private string source = "";

        public xLineError(IPara Para, int StartIndex, ICultureDictionary dic)
        {
            para = Para;
            startIndex = StartIndex;
            Update(dic);
        }

        private void Update(ICultureDictionary dic)
        {
            para.SearchBackward(typeof(IParaDevice));
            // Refreshes the nine sub-entries from startIndex in one call without rearranging; the
            // offsets follow the enum order, so with startIndex 18 the Id is sub-entry 20 and Time
            // is 22.
            para.ParaStream.UpdateStream(startIndex, Enum.GetValues(typeof(ErrorParaSubId)).Length, false);

            id = (uint)para[(uint)(ErrorParaSubId.Id + startIndex)].DirectAsDouble;
            // The SubId property reports the Location sub-entry.
            subId =(uint)para[(uint)(ErrorParaSubId.Location + startIndex)].DirectAsDouble;
            timeStamp = (uint)para[(uint)(ErrorParaSubId.Time + startIndex)].DirectAsDouble;

            description = para[(uint)(ErrorParaSubId.Cause + startIndex)].DirectAsString;
            remedy = para[(uint)(ErrorParaSubId.Remedy + startIndex)].DirectAsString;
            if (dic != null)
            {
                description = dic.Translate(description);
                remedy = dic.Translate(remedy);
            }
            
            info = para[(uint)(ErrorParaSubId.CommentText + startIndex)].DirectAsString;
            // Comment text and comment id are joined as "Overtemp, 7"; with empty text only "7"
            // remains.
            if (info.Length != 0) info += ", ";
            info += para[(uint)(ErrorParaSubId.CommentId + startIndex)].DirectAsString;
                
            source = para[(uint)(ErrorParaSubId.SourceFile + startIndex)].DirectAsString;
            // The line number is appended only when a source file is given; without one, Source
            // stays empty and the line is dropped.
            if (source.Length != 0) source += ", line " + para[(uint)(ErrorParaSubId.SourceLine + startIndex)].DirectAsString;
        }

        public override uint Id
        {
            get { return id; }
        }
        public override uint SubId
        {
            get { return subId; }
        }
        public override string Description
        {
            get { return description; }
        }
        public override string Remedy
        {
            get { return remedy; }
        }
        public override uint TimeStamp
        {
            get { return timeStamp; }
        }
        public override string Info
        {
            get { return info; }
        }
        public override string Source
        {
            get { return source; }
        }
    }
}
