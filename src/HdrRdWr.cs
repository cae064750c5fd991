/*
 * Converts between Radiance RGBE (.hdr) files and 32-bit ARGB bitmaps. ReadBitmapFromHDR parses
 * the text header and the dimension line, then calls RGBE_ReadPixels_RLE to decode the pixels.
 * That method falls back to flat RGBE_ReadPixels when needed, and rgbe2float turns each pixel into
 * four floats. The floats go into the shared static currentFloatData and are drawn with
 * float2Bitmap. float2Bitmap can be called again later on the same data with an offset, and each
 * call refreshes the static maxChannel and minChannel. WriteBitmapToHDR writes flat, not
 * run-length-encoded RGBE whose exponent bias matches rgbe2float, so 8-bit channel values read
 * back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace Blurate
{
    class HdrRdWr
    {
        #region variable declaration

        /// <summary>
        /// Holds the last decoded image as four floats per pixel (r, g, b, then 255), row by row;
        /// ReadBitmapFromHDR replaces it each time it reaches the pixel data.
        /// </summary>
        public static float[] currentFloatData = null; //Used for Increasing Brightness
        /// <summary>
        /// Reset and refilled by every float2Bitmap call: maxChannel is the largest channel value
        /// minus 256, starting at 0, so it stays 0 unless a channel exceeds 256; minChannel is the
        /// smallest raw channel value.
        /// </summary>
        public static float maxChannel = 0.0f, minChannel = float.MaxValue;

        #endregion

        #region Read Method

        /// <summary>
        /// Returns null after showing a message when the file cannot be opened, when the magic line
        /// or dimension line does not match, or when any read or parse throws; past the open, the
        /// reader is closed on every path.
        /// </summary>
        public static Bitmap ReadBitmapFromHDR(string file)
        {
            BinaryReader reader = null;
            try
            {
                reader = new BinaryReader(new FileStream(file, FileMode.Open, FileAccess.Read));
            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message, "Access Error!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return null;
            }
            try
            {
                // Characters come through BinaryReader.ReadChar and so are decoded with the
                // reader's default UTF-8 encoding; ASCII header text is one byte per character.
                List<char> list = new List<char>();
                while (true)
                {
                    char item = reader.ReadChar();
                    if (item.Equals('\n'))
                        break;
                    list.Add(item);
                }
                string comment = new string(list.ToArray());
                if (!comment.Equals("#?RADIANCE") && !comment.Equals("#?RGBE"))
                    return null;

                // A '#' directly after the magic line begins a comment line, which is skipped up
                // to its newline.
                char mark = reader.ReadChar();
                if (mark.Equals('#'))
                {
                    while (reader.ReadChar() != '\n') { }
                }
                int width = 0, height = 0;
                // Header lines are read until a blank line or a NUL ends the header; a GAMMA or
                // EXPOSURE value that is not a number throws, and the method then returns null.
                while (true)
                {
                    list.Clear();
                    while (true)
                    {
                        char item = reader.ReadChar();
                        if (item.Equals('\n') || item.Equals(0))
                            break;
                        list.Add(item);
                    }
                    comment = new string(list.ToArray()).Trim();
                    if (comment.Length == 0)
                        break;
                    if (comment.StartsWith("FORMAT="))
                    {
                        string mode = comment.Split('=')[1].Trim();
                    }
                    else if (comment.StartsWith("GAMMA="))
                    {
                        double gamma = double.Parse(comment.Split('=')[1].Trim());
                    }
                    else if (comment.StartsWith("EXPOSURE="))
                    {
                        double exposure = double.Parse(comment.Split('=')[1].Trim());
                    }
                }
                list.Clear();
                while (true)
                {
                    char item = reader.ReadChar();
                    if (item.Equals('\n') || item.Equals(0))
                        break;
                    list.Add(item);
                }
                comment = new string(list.ToArray()).Trim();
                // Only the '-Y height +X width' layout is accepted; for '-Y 512 +X 768' the split
                // gives height 512 at index 1 and width 768 at index 3.
                if (!comment.StartsWith("-Y "))
                    return null;
                height = int.Parse(comment.Split(' ')[1]);
                width = int.Parse(comment.Split(' ')[3]);

                currentFloatData = RGBE_ReadPixels_RLE(reader, width, height);

                Bitmap bmp = new Bitmap(width, height);
                // An offset of 0 maps each float channel straight to a byte, clamped to 0..255.
                float2Bitmap(bmp, currentFloatData, 0L);

                return bmp;
            }
            catch
            {
                return null;
            }
            finally
            {
                reader.Close();
            }
        }
        /// <summary>
        /// maps 128 bit pixels (four floats each) to a 32bit Bitmap
        /// </summary>
        /// <param name="inBMP">The bitmap to be created from input data</param>
        /// <param name="inFLT">Source data</param>
        /// <param name="inOffset">taken off every channel, to lower or raise the brightness</param>
        public unsafe static void float2Bitmap(Bitmap inBMP, float[] inFLT, long inOffset)
        {
            int hRes = inBMP.Height, lRes = inBMP.Width;
            BitmapData bmData = null;
            
            try
            {
                // LockBits exposes the pixel memory directly; the finally block unlocks it even
                // when a write fails.
                bmData = inBMP.LockBits(new Rectangle(0, 0, inBMP.Width, inBMP.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                
                byte* p = (byte*)bmData.Scan0.ToPointer();
                maxChannel = 0.0f; minChannel = float.MaxValue;

                float r, g, b;
                // Stride can exceed Width*4, so nOffset skips the padding at the end of each
                // locked row.
                int nOffset = bmData.Stride - inBMP.Width * 4;
                for (int h = 0; h < hRes; ++h)
                {
                    for (int l = 0; l < lRes; ++l)
                    {
                        // Four floats per pixel in row-major order; in a 768-wide image, pixel
                        // l=2, h=1 starts at (2 + 768)*4 = 3080. The fourth float is not read.
                        int j = (l + h * lRes) * 4;

                        r = inFLT[j];
                        g = inFLT[j + 1];
                        b = inFLT[j + 2];


                        // Statistics use the channel value before the offset is applied; for
                        // example, r = 300 raises maxChannel to 44 if it was lower.
                        if (r - 256 > maxChannel) maxChannel = r - 256;
                        if (r < minChannel) minChannel = r;
                        r -= inOffset;

                        if (g - 256 > maxChannel) maxChannel = g - 256;
                        if (g < minChannel) minChannel = g;
                        g -= inOffset;

                        if (b - 256 > maxChannel) maxChannel = b - 256;
                        if (b < minChannel) minChannel = b;
                        b -= inOffset;


                        // After subtracting inOffset the value is clamped: r = 300 with offset 100
                        // gives 200, with offset 0 it gives 255, and negatives become 0. Bytes go
                        // in B, G, R, A order, as Format32bppArgb lays them out in memory.
                        p[0] = (byte)Math.Max(0, Math.Min(255, b)); // b
                        p[1] = (byte)Math.Max(0, Math.Min(255, g)); // g
                        p[2] = (byte)Math.Max(0, Math.Min(255, r)); // r
                        p[3] = 255;
                        p += 4;

                    }
                    p += nOffset;
                }
            }
            catch
            {
            }
            finally { inBMP.UnlockBits(bmData); }
        }

        #endregion

        #region RGBE Method (with edit)

        /// <summary>
        /// Integer power by repeated multiplication: a negative y multiplies |y| times and returns
        /// the reciprocal, so XtoY(2, -3) = 1/8, and y = 0 gives 1.
        /// </summary>
        public static double XtoY(int x, int y)
        {
            double r = 1.0;
            if (y >= 0)
                for (int i = 0; i < y; i++) r *= x;
            else
                for (int i = 0; i > y; i--) r *= x;

            if (y >= 0)
                return r;
            else
                return 1.0 / r;
        }

        /// <summary>
        /// ldexp(x,exp) == x*2^exp
        /// </summary>
        public static double Ldexp(double x, int exp)
        {
            // Example: Ldexp(3, -2) = 0.25 * 3 = 0.75.
            double ee = Math.Pow(2, exp);
            ee *= x;
            return ee;
        }
        /// <summary>
        /// Decodes one pixel as mantissa * 2^(exponent - 128), so exponent 128 returns the three
        /// bytes unchanged and (200, 80, 40, 126) gives (50, 20, 10). An exponent byte of 0 yields
        /// black; the fourth float stays 0 here, and callers store 255 instead.
        /// </summary>
        public static float[] rgbe2float(Byte[] rgbe)
        {
            float f;
            float[] fc = new[] { 0.0f, 0.0f, 0.0f, 0.0f };
            if (rgbe[3] != 0) {   /*nonzero pixel*/
                int i;
                i = rgbe[3] - 128;
                f = (float)Ldexp(1.0D, i);


                fc[0] = rgbe[0]* f;
                fc[1] = rgbe[1]*f;
                fc[2] = rgbe[2]*f;
            }
            else
                fc[0] = fc[1] = fc[2] = 0.0f;
            return fc;
        }
        /// <summary>
        /// Reads numpixels uncompressed 4-byte pixels from the current stream position and appends
        /// r, g, b and 255 for each, the layout float2Bitmap expects.
        /// </summary>
        public static float[] RGBE_ReadPixels(BinaryReader fp, int numpixels)
        {
            List<float> data = new List<float>();
            Byte[] rgbe = {0, 0, 0, 0};  /* encoded rgb and shared exponent */
            while (numpixels-- > 0)
            {
                rgbe = fp.ReadBytes(4);
                float[] fc = rgbe2float(rgbe);
                data.Add(fc[0]);
                data.Add(fc[1]);
                data.Add(fc[2]);
                data.Add(255);
            }
            return data.ToArray();
        }
        /// <summary>
        /// Decodes num_scanlines rows of scanline_width pixels into the same four-floats-per-pixel
        /// layout. A run-length row starts with the bytes 2, 2 and then the width as a 15-bit
        /// big-endian number, followed by four channel planes that are each encoded separately.
        /// </summary>
        public static float[] RGBE_ReadPixels_RLE(BinaryReader fp, int scanline_width, int num_scanlines)
        {
            List<float> data = new List<float>();
            Byte[] rgbe = {0, 0, 0, 0}; /* encoded rgb and shared exponent */
            int i, j;

            if ((scanline_width < 8) || (scanline_width > 0x7fff))
            /* run length encoding is not allowed so read flat */
                return RGBE_ReadPixels(fp, scanline_width*num_scanlines);


            while (num_scanlines > 0)
            {
                rgbe = fp.ReadBytes(4);
                // Any other start means the data is flat: these four bytes are the first pixel,
                // and the rest of the image is read flat. The check runs for every row, so the
                // switch can happen at any row, where num_scanlines counts the rows still to read.
                if ((rgbe[0] != 2) || (rgbe[1] != 2) || (rgbe[2] & 0x80) != 0)
                {
                    /* this file is not run length encoded */
                    float[] fc = rgbe2float(rgbe);
                    data.Add(fc[0]);
                    data.Add(fc[1]);
                    data.Add(fc[2]);
                    data.Add(255);
                    data.AddRange(RGBE_ReadPixels(fp, scanline_width*num_scanlines - 1));
                    return data.ToArray();
                }
                // For example, the bytes 0x03, 0x00 give width 768. On a mismatch, the pixels
                // decoded so far are returned.
                if (((rgbe[2] << 8) | rgbe[3]) != scanline_width)
                {
                    MessageBox.Show("wrong scanline width");
                    return data.ToArray();
                }
                // Holds one row plane by plane: all red mantissas first, then green, blue and
                // exponents, each plane scanline_width bytes long.
                Byte[] scanline_buffer = new byte[4*scanline_width];

                /* read each of the four channels for the scanline into the buffer */
                int buf_pos = 0; int end_of_scanline = 0;
                for (i = 0; i < 4; i++)
                {
                    end_of_scanline = (i + 1)*scanline_width;
                    while (buf_pos < end_of_scanline)
                    {
                        /* read next byte of input */
                        byte[] buf = fp.ReadBytes(2);
                        // A first byte above 128 is a run: 0x83 followed by 0x40 fills three bytes
                        // with 0x40. A count that passes the end of the current plane is rejected,
                        // so a run never spills into the next channel.
                        if (buf[0] > 128) /* run */
                        {
                            int count = buf[0] - 128;
                            if ((count == 0) || count > (end_of_scanline - buf_pos))
                            {
                                MessageBox.Show("bad scanline data! (in runlength)");
                                return data.ToArray();
                            }
                            while ((count--) > 0)
                                scanline_buffer[buf_pos++] = buf[1];
                        }
                        else /* non-run */
                        {
                            // Otherwise the byte is a literal count: 0x03 means the next three
                            // bytes are copied as they are. buf[1] already holds the first of
                            // them, so only count - 1 more are read.
                            int count = buf[0];
                            if ((count == 0) || (count > end_of_scanline - buf_pos))
                            {
                                MessageBox.Show("bad scanline data! (in non-run)");
                                for (; buf_pos < end_of_scanline; buf_pos++)
                                    data.Add(0f);
                                return data.ToArray();
                            }
                            scanline_buffer[buf_pos++] = buf[1];
                            if ((--count) > 0)
                            {
                                for (int k = 0; k < (count); k++)
                                {
                                    buf = fp.ReadBytes(1);
                                    scanline_buffer[buf_pos++] = buf[0];
                                }
                            }
                        }
                    } /* continue in loop until scanline is full */
                } /* next channel */

                /* convert buffer to floating point scanline */
                for (j = 0; j < scanline_width; j++)
                {
                    // Pixel j's four bytes sit scanline_width apart, one in each plane.
                    rgbe[0] = scanline_buffer[j];
                    rgbe[1] = scanline_buffer[j + scanline_width];
                    rgbe[2] = scanline_buffer[j + 2*scanline_width];
                    rgbe[3] = scanline_buffer[j + 3*scanline_width];
                    float[] fc = rgbe2float(rgbe);
                    data.Add(fc[0]);
                    data.Add(fc[1]);
                    data.Add(fc[2]);
                    data.Add(255);
                }

                num_scanlines--;
            }

            return data.ToArray();
        }

        #endregion

        #region Write Method

        /// <summary>
        /// Creates or overwrites the file; if opening fails, a message is shown and nothing is
        /// written. Pixels are read with GetPixel in row order to match the '-Y height +X width'
        /// line, and the writer is closed only after the last pixel.
        /// </summary>
        public static void WriteBitmapToHDR(string file, Bitmap bitmap) {
            BinaryWriter writer;
            try {
                writer = new BinaryWriter(new FileStream(file, FileMode.Create));
            } catch (Exception err) {
                MessageBox.Show(err.Message, "Access Error!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            // Write Head
            writer.Write("#?RADIANCE\n#Create by Blurate\nFORMAT=32-bit_rle_rgbe\n\n".ToCharArray());
            writer.Write(("-Y " + bitmap.Height + " +X " + bitmap.Width + "\n").ToCharArray());
            
            // Write Body: flat RGBE, as rgbe2float reads it back. Each pixel is shifted up until its
            // largest channel is at least 128, so a pixel never looks like a run-length scanline
            // start; a black pixel is all zero.
            for (int i = 0; i < bitmap.Height; i++)
            {
                for (int j = 0; j < bitmap.Width; j++)
                {
                    Color color = bitmap.GetPixel(j, i);
                    int shift = 0;
                    // Example: (50, 20, 10) has largest channel 50, which needs shift 2 to reach
                    // 200, so it is written as 200, 80, 40 with exponent 126. The largest channel
                    // stays below 256 after the shift, so no channel byte overflows.
                    while (shift < 8 && Math.Max(color.R, Math.Max(color.G, color.B)) << shift < 128)
                        shift++;
                    
                    writer.Write((byte)(color.R << shift));
                    writer.Write((byte)(color.G << shift));
                    writer.Write((byte)(color.B << shift));
                    // Shift reaches 8 only for an all-zero pixel, and exponent 0 is what
                    // rgbe2float treats as black.
                    writer.Write((byte)(shift == 8 ? 0 : 128 - shift));
                }
            }
            // All done.
            
            writer.Close();
        }

        #endregion
    }
}
