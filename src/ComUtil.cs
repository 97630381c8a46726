/*
 * Small helper for the COM objects the audio code holds: Release drops the runtime callable
 * wrapper's reference at once instead of waiting for the finalizer, and ignores anything that is
 * not a COM object.
 */
using System.Runtime.InteropServices;

namespace ScreenRec
{
    internal static class ComUtil
    {
        /// <summary>释放 COM 对象（不是 COM 对象就什么都不做）。</summary>
        public static void Release(object o)
        {
            if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
        }
    }
}
