using System;
using Vendor.DriveServiceTool.Abstracts;

namespace Vendor.DriveServiceTool.xline
{
    /// <summary>
    /// Parameter set of an xLine device: the native list, made with its id, or the set of a
    /// parameter view, made with the view's name and user level.
    /// </summary>
    [Serializable]
    internal class xLineParaSet : AParaSet
    {
        public xLineParaSet(uint id, string textId)
            : base(id, textId)
        {
        }

        public xLineParaSet(string textId, uint level)
            : base(textId, level)
        {
        }
    }
}
