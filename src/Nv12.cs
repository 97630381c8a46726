/*
 * Converts a 32-bit BGRA frame into an NV12 byte array. The output holds a luma plane of
 * width*height bytes, followed by a half-height plane of interleaved U,V pairs, one pair per 2×2
 * pixel block. Convert splits the rows into bands with an even number of rows and runs one Job per
 * band through Parallel.For. Each band writes only its own luma rows and the chroma rows they
 * cover, so no two bands write the same output bytes. The destination array stays pinned until
 * Parallel.For returns, which happens only after every band has finished.
 */
using System;

namespace ScreenRec
{
    /// <summary>
    /// BGRA → NV12（BT.601 limited range），按行带并行转换。
    /// </summary>
    static class Nv12
    {
        /// src 是自顶向下（负高度）的 BGRA，Stride 是字节数，dst 必须至少 w*h*3/2 字节。
        public static unsafe void Convert(IntPtr bgra, int width, int height, int srcStride, byte[] dst)
        {
            if (bgra == IntPtr.Zero || dst == null) return;
            int uvRows = height / 2;
            if (height <= 0 || uvRows <= 0) return;

            // Roughly one worker per 120 rows, capped at the processor count: 1080 rows on 8 cores
            // gives 8 threads, yBand = (135+1)&~1 = 136, bands = 8, and the last band covers rows
            // 952–1079.
            int threads = Math.Min(Environment.ProcessorCount, Math.Max(1, height / 120));
            // Rounding the band height up to an even number makes every band start on an even row,
            // so rowFrom/2 to rowTo/2 are whole chroma rows.
            int yBand = ((height + threads - 1) / threads + 1) & ~1;
            int bands = (height + yBand - 1) / yBand;

            fixed (byte* pDst = dst)
            {
                var job = new Job
                {
                    dptr = pDst, src = bgra, w = width, stride = srcStride,
                    h = height, yBand = yBand, uvOffset = width * height, uvRows = uvRows
                };
                System.Threading.Tasks.Parallel.For(0, bands, job.Run);
            }
        }

        sealed unsafe class Job
        {
            public byte* dptr; public IntPtr src;
            public int w, stride, h, yBand, uvOffset, uvRows;
            public void Run(int bi)
            {
                int rowFrom = bi * yBand, rowTo = Math.Min(h, rowFrom + yBand);
                if (rowFrom >= rowTo) return;
                int uvFrom = rowFrom / 2, uvTo = Math.Min(uvRows, rowTo / 2);
                byte* srcPtr = (byte*)src.ToPointer();

                // Y 平面
                for (int y = rowFrom; y < rowTo; y++)
                {
                    byte* row = srcPtr + (long)y * stride;
                    byte* dstRow = dptr + (long)y * w;
                    for (int x = 0; x < w; x++)
                    {
                        int b = row[x * 4], g = row[x * 4 + 1], r = row[x * 4 + 2];
                        // Shift binds more loosely than addition, so the whole weighted sum plus
                        // 128 is shifted. White gives 219+16 = 235 and black gives 16.
                        dstRow[x] = (byte)((66 * r + 129 * g + 25 * b + 128 >> 8) + 16);
                    }
                }
                // UV 平面 —— 按 2×2 block 平均之后再量化
                byte* uvBase = dptr + uvOffset;
                for (int uvi = uvFrom; uvi < uvTo; uvi++)
                {
                    int row0 = uvi * 2, row1 = Math.Min(h - 1, row0 + 1);
                    byte* p0 = srcPtr + (long)row0 * stride, p1 = srcPtr + (long)row1 * stride;
                    byte* dstRow = uvBase + (long)uvi * w;
                    for (int x = 0; x < w; x += 2)
                    {
                        // For an odd width the last column uses its own pixel as its right
                        // neighbour, and its V byte, which would fall past the chroma row, is left
                        // out.
                        int x1 = Math.Min(w - 1, x + 1);
                        int sb = p0[x*4] + p0[x1*4] + p1[x*4] + p1[x1*4];
                        int sg = p0[x*4+1] + p0[x1*4+1] + p1[x*4+1] + p1[x1*4+1];
                        int sr = p0[x*4+2] + p0[x1*4+2] + p1[x*4+2] + p1[x1*4+2];
                        // Each sum covers four pixels, so >>10 divides by 256 for the coefficients
                        // and by 4 for the average; adding 512 first rounds the result.
                        int u = (-38*sr - 74*sg + 112*sb + 512 >> 10) + 128;
                        int v = (112*sr - 94*sg - 18*sb + 512 >> 10) + 128;
                        if (u < 0) u = 0; else if (u > 255) u = 255;
                        if (v < 0) v = 0; else if (v > 255) v = 255;
                        dstRow[x] = (byte)u; if (x + 1 < w) dstRow[x + 1] = (byte)v;
                    }
                }
            }
        }
    }
}
