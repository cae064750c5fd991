/*
 * Reads and writes binary PPM (P6) images with maximum value 255, converting between three bytes
 * per pixel in the file and a 32-bit ARGB bitmap. The reader accepts one narrow header layout:
 * magic, one separator, an optional comment line, width and height split by one space, the literal
 * 255 and one separator byte. That is exactly what the writer emits.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Drawing.Imaging;

namespace Blurate
{
    class PpmRdWr
    {
        #region Readfunc

        /// <summary>
        /// Returns null on an open failure (after a message), a wrong magic or maximum value, any
        /// header parse error, or pixel data that runs short; the reader is closed on each of these
        /// paths.
        /// </summary>
        public static unsafe Bitmap ReadBitmapFromPPM(string file)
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

            int height = 0, width = 0;
            try
            {
                char get_P = reader.ReadChar();
                char get_36 = reader.ReadChar();
                if (get_P != 'P' || get_36 != '6')
                {
                    reader.Close();
                    return null;
                }

                reader.ReadChar();

                // PeekChar leaves the character in the stream, so a line that is not a comment is
                // still read in full below.
                char get_empty = (char)reader.PeekChar();
                if (get_empty.Equals('#'))
                {
                    while (reader.ReadChar() != '\n') ;
                }

                String str_width = "", str_height = "";
                char readc;
                // Width is every character up to the first space; height is the digits that
                // follow, and the first non-digit after them is consumed. With the header the
                // writer emits, '640 480 255 ' gives width 640 and height 480.
                while ((readc = reader.ReadChar()) != ' ')
                    str_width += readc;

                while ((readc = reader.ReadChar()) >= '0' && readc <= '9')
                    str_height += readc;

                if (reader.ReadChar() != '2' || reader.ReadChar() != '5' || reader.ReadChar() != '5')
                {
                    reader.Close();
                    return null;
                }
                // Consumes the single separator byte after 255; the pixel bytes start right after
                // it.
                reader.ReadChar();

                width = int.Parse(str_width.Trim());
                height = int.Parse(str_height.Trim());
            }
            catch
            {
                reader.Close();
                return null;
            }

            Bitmap bmp = new Bitmap(width, height);
            // The bitmap stays locked while bytes are copied; the finally block unlocks it and
            // closes the reader.
            BitmapData bmData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                byte* p = (byte*)bmData.Scan0.ToPointer();
                int nOffset = bmData.Stride - bmp.Width * 4;

                for (int h = 0; h < bmp.Height; ++h)
                {
                    for (int l = 0; l < bmp.Width; ++l)
                    {
                        // The file holds R, G, B, while memory for Format32bppArgb holds B, G, R,
                        // A, with alpha set to opaque.
                        byte R = reader.ReadByte();
                        byte G = reader.ReadByte();
                        byte B = reader.ReadByte();

                        p[0] = B; // b
                        p[1] = G; // g
                        p[2] = R; // r
                        p[3] = 255;
                        p += 4;
                    }
                    p += nOffset;
                }
                return bmp;
            }
            catch
            {
                return null;
            }
            finally
            {
                bmp.UnlockBits(bmData);
                reader.Close();
            }

        }

        #endregion

        #region Write Func
        /// <summary>
        /// Creates or overwrites the file, writing the header and then each pixel as three bytes in
        /// row order; nothing is written if the file cannot be opened.
        /// </summary>
        public static void WriteBitmapToPPM(string file, Bitmap bitmap)
        {
            BinaryWriter writer;
            try
            {
                writer = new BinaryWriter(new FileStream(file, FileMode.Create));
            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message, "Access Error!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            // Write Head
            writer.Write("P6\n#Create by Blurate".ToCharArray());
            writer.Write((byte)'\n');
            // The header ends with a single space after 255, the separator ReadBitmapFromPPM skips
            // before the pixel bytes.
            writer.Write((bitmap.Width + " " + bitmap.Height + " ").ToCharArray());
            writer.Write("255 ".ToCharArray());

            // Write Body
            for (int i = 0; i < bitmap.Height; i++)
            {
                for (int j = 0; j < bitmap.Width; j++)
                {
                    Color color = bitmap.GetPixel(j, i);

                    // Color.R, G and B are bytes, so each Write emits exactly one byte; alpha is
                    // dropped.
                    writer.Write(color.R);
                    writer.Write(color.G);
                    writer.Write(color.B);
                }
            }
            // All done.

            writer.Close();
        }

        #endregion

    }
}
