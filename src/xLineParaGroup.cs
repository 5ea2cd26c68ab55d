/*
 * A serializable parameter group for the xline namespace that adds no state of its own and hands
 * its identifiers straight to the BParaGroup constructors.
 */
using System;
using Vendor.DriveServiceTool.Abstracts;

namespace Vendor.DriveServiceTool.xline
{
    /// <summary>
    /// Inherits from BParaGroup.
    /// </summary>
    [Serializable]
    internal class xLineParaGroup:BParaGroup
    {
        /// <summary>
        /// Passes both the numeric id and the text id to the base constructor without changing
        /// either.
        /// </summary>
        public xLineParaGroup(uint id, string textId)
            : base(id, textId)
        {
        }

        /// <summary>
        /// Forwards only the text id to the matching base constructor, for callers that have no
        /// numeric id.
        /// </summary>
        public xLineParaGroup(string textId)
            : base(textId)
        {
        }


        /// <summary>
        /// Saves all parameters in the parameter group (not available for the xLine).
        /// </summary>
        
        public void Save()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public virtual void Save(bool[] saveGroups)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public virtual void Save(bool[] saveGroups, uint level)
        {
            throw new Exception("The method or operation is not implemented.");
        }


        enum Errors
        {
            SaveNotAvailable
        }

    }
}
