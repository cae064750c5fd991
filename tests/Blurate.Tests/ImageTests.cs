/*
 * Opens and saves PPM and Radiance HDR images through the main window's File menu, answering the
 * file dialogs with paths under Dir. It checks the pixels pictureBox1 shows, the HDR brightness
 * slider and the refusal of bad files. Each test file is written byte by byte, so its header and
 * pixel data are exact.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Blurate.Tests
{
    public class ImageTests : Ui
    {
        private readonly Blurate main = NewMain();

        private string Write(string name, byte[] header, params byte[] body)
        {
            string file = Path.Combine(Dir, name);
            File.WriteAllBytes(file, header.Concat(body).ToArray());
            return file;
        }

        private static byte[] Ascii(string s)
        {
            return Encoding.ASCII.GetBytes(s);
        }

        private void OpenFromMenu(string file)
        {
            AnswerWith("Open", "File name:", file);
            ClickMenu(main, "Open...");
        }

        private void SaveFromMenu(string file)
        {
            AnswerWith("Save", "File name:", file);
            ClickMenu(main, "Save as...");
        }

        private Bitmap Shown()
        {
            return (Bitmap)Find<PictureBox>(main, "pictureBox1").Image;
        }

        private static Color[] Pixels(Bitmap bmp)
        {
            return Enumerable.Range(0, bmp.Width * bmp.Height).Select(i => bmp.GetPixel(i % bmp.Width, i / bmp.Width)).ToArray();
        }

        private static Color Rgb(int r, int g, int b)
        {
            return Color.FromArgb(r, g, b);
        }

        /// <summary>
        /// These 24 bytes, running from 0 to 230 in steps of 10, are the three channels of each
        /// pixel of the 4x2 image, so the last pixel is 210,220,230.
        /// </summary>
        private static readonly byte[] PpmPixels = Enumerable.Range(0, 24).Select(i => (byte)(i * 10)).ToArray();

        [Fact]
        public void PpmWithoutCommentOpensAndSavesWithTheSamePixels()
        {
            OpenFromMenu(Write("plain.ppm", Ascii("P6\n4 2\n255\n"), PpmPixels));
            Color[] shown = Pixels(Shown());
            Assert.Equal(new Size(4, 2), Shown().Size);
            Assert.Equal(Rgb(0, 10, 20), shown[0]);
            Assert.Equal(Rgb(210, 220, 230), shown[7]);

            string saved = Path.Combine(Dir, "saved.ppm");
            SaveFromMenu(saved);
            // The writer adds its own comment line, so reopening the saved file also checks that a
            // commented PPM header yields the same pixels.
            Assert.StartsWith("P6\n#Create by Blurate\n", File.ReadAllText(saved));
            OpenFromMenu(saved);

            Assert.Equal(shown, Pixels(Shown()));
        }

        /// <summary>
        /// 8x2, run-length encoded: a black pixel, three (200,100,50) and four at twice full
        /// scale, each channel written as a two-byte literal then two runs.
        /// </summary>
        private string RleHdr()
        {
            // For each channel, a literal count of 2 is followed by 0 and v, then 130 marks a run
            // of two v and 132 a run of four; the leading 2,2,0,8 opens a run-length scanline of
            // width 8.
            byte[] line = new byte[] { 2, 2, 0, 8 }.Concat(new[] { 200, 100, 50, 128 }.SelectMany(
                (v, ch) => new byte[] { 2, 0, (byte)v, 130, (byte)v, 132, (byte)(ch == 3 ? 130 : 128) })).ToArray();
            return Write("rle.hdr", Ascii("#?RADIANCE\nFORMAT=32-bit_rle_rgbe\n\n-Y 2 +X 8\n"), line.Concat(line).ToArray());
        }

        [Fact]
        public void RunLengthHdrOpensAndTheSliderReExposesIt()
        {
            OpenFromMenu(RleHdr());
            Color[] shown = Pixels(Shown());
            Assert.Equal(new Size(8, 2), Shown().Size);
            Assert.Equal(Rgb(0, 0, 0), shown[8]);
            Assert.Equal(Rgb(200, 100, 50), shown[11]);
            Assert.Equal(Rgb(255, 255, 255), shown[15]);
            TrackBar slider = Find<TrackBar>(main, "brightnessTrackBar");
            Assert.True(slider.Visible);
            Assert.Equal(0, slider.Minimum);
            Assert.Equal(256, slider.Maximum);

            // The slider value is taken off every channel: (200,100,50) becomes (100,0,0), with
            // negative results clamped to 0, while the over-bright pixels stay white.
            slider.Value = 100;

            Assert.Equal(Rgb(100, 0, 0), Shown().GetPixel(1, 0));
            Assert.Equal(Rgb(255, 255, 255), Shown().GetPixel(7, 1));
        }

        private string FlatHdr()
        {
            // Uncompressed pixels with exponents 129 and 128: exponent 129 doubles the mantissas,
            // so 64,32,16 shows as 128,64,32.
            return Write("flat.hdr", Ascii("#?RADIANCE\n# made by a test\nFORMAT=32-bit_rle_rgbe\n\n-Y 1 +X 2\n"), 64, 32, 16, 129, 10, 20, 30, 128);
        }

        [Fact]
        public void FlatHdrOpensAndSavesAsRadianceHdrThatOpensAgain()
        {
            OpenFromMenu(FlatHdr());
            Color[] shown = Pixels(Shown());
            Assert.Equal(new[] { Rgb(128, 64, 32), Rgb(10, 20, 30) }, shown);

            string saved = Path.Combine(Dir, "saved.hdr");
            SaveFromMenu(saved);
            // The writer stores each pixel at its own exponent: 10,20,30 become mantissas
            // 80,160,240 with exponent 125, three below 128, so dividing by 8 gives the shown
            // values back.
            Assert.Equal(Ascii("#?RADIANCE\n#Create by Blurate\nFORMAT=32-bit_rle_rgbe\n\n-Y 1 +X 2\n").Concat(new byte[] { 128, 64, 32, 128, 80, 160, 240, 125 }), File.ReadAllBytes(saved));
            OpenFromMenu(saved);

            Assert.Equal(shown, Pixels(Shown()));
        }

        [Fact]
        public void OpeningAPpmAfterAnHdrHidesTheSlider()
        {
            OpenFromMenu(FlatHdr());
            OpenFromMenu(Write("plain.ppm", Ascii("P6\n4 2\n255\n"), PpmPixels));

            Assert.False(Find<TrackBar>(main, "brightnessTrackBar").Visible);
        }

        /// <summary>
        /// Text under either extension, and a header with no pixels after it, must each be refused
        /// with a message naming the expected kind.
        /// </summary>
        [Theory]
        [InlineData("text.ppm", "hello\nworld\n", "PPM")]
        [InlineData("text.hdr", "hello\nworld\n", "Radiance HDR")]
        [InlineData("cut.ppm", "P6\n4 2\n255\n", "PPM")]
        [InlineData("cut.hdr", "#?RADIANCE\n\n-Y 1 +X 2\n", "Radiance HDR")]
        public void AFileOfAnotherKindOrCutShortIsRefusedWithAMessage(string name, string content, string kind)
        {
            string told = null;
            Answer(m => { told = Field<string>(m, "msgbox_text"); m.DialogResult = DialogResult.OK; });

            main.OpenImage(Write(name, Ascii(content)));

            Assert.Contains("is not a valid " + kind + " file", told);
            // A refused file leaves no image shown and keeps Save as..., the File menu's second
            // item, disabled.
            Assert.Null(Shown());
            Assert.False(main.MainMenuStrip.Items.OfType<ToolStripMenuItem>().First().DropDownItems[1].Enabled);
        }
    }
}
