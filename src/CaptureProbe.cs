/*
 * Decides whether a captured frame is essentially black by sampling a grid of about 32×18 pixels,
 * starting 4 pixels in from the top-left corner, and keeping the largest B+G+R sum. For 1920×1080
 * both steps are 60, which gives 576 samples, and the frame counts as blank only if none of them
 * exceeds 12. A missing buffer or a zero size counts as blank, while an exception during the scan
 * reports not blank.
 */
using System;

namespace ScreenRec
{
    /// <summary>
    /// 判断截屏结果是否几乎全黑：按网格抽样像素，B+G+R 之和的最大值很小就当作空帧。
    /// </summary>
    static class CaptureProbe
    {
        public static unsafe bool LooksBlank(IntPtr bits, int width, int height, int stride)
        {
            if (bits == IntPtr.Zero || width <= 0 || height <= 0 || stride <= 0) return true;
            try
            {
                int maxSum = 0; long n = 0;
                int xStep = Math.Max(1, width / 32), yStep = Math.Max(1, height / 18);
                byte* p = (byte*)bits.ToPointer();
                for (int y = 4; y < height; y += yStep)
                {
                    byte* r = p + (long)y * stride;
                    for (int x = 4; x < width; x += xStep)
                    {
                        int v = r[x * 4] + r[x * 4 + 1] + r[x * 4 + 2];
                        n++;
                        if (v > maxSum) maxSum = v;
                    }
                }
                // n stays 0 only when the frame is 4 pixels or fewer in either direction.
                if (n == 0) return true;
                return maxSum <= 12; // B+G+R 合计几乎为 0 就当是纯黑，否则看得到东西
            }
            catch { return false; }
        }
    }
}
