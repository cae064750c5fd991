using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Blurate
{
    /// <summary>
    /// Main window: shows PPM and Radiance HDR images and holds the filters that the
    /// KernelDesigner edits.
    /// </summary>
    public partial class Blurate : Form
    {
        #region variable declaration

        /// <summary>
        /// Every filter, name to formula, as read from the kernels file beside the exe.
        /// </summary>
        public Dictionary<string, string> KernelsList = new Dictionary<string, string>();
        private string kernelsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kernels.txt");
        private string kernelName;
        /// <summary>
        /// The current filter's formula as edited; stored in KernelsList only by SaveKernel.
        /// </summary>
        private string fullFormula;

        #endregion

        public Blurate()
        {
            InitializeComponent();
            // One filter a line: "Name = formula".
            foreach (string line in File.ReadAllLines(kernelsFile))
                if (line.Contains('='))
                    KernelsList[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            SetKernelName(KernelsList.Keys.First());
        }

        #region Kernels

        public string GetKernelName()
        {
            return kernelName;
        }

        /// <summary>
        /// Makes the named filter current; an unknown name throws.
        /// </summary>
        public void SetKernelName(string name)
        {
            fullFormula = KernelsList[name];
            kernelName = name;
        }

        public string GetFullFormula()
        {
            return fullFormula;
        }

        public void SetFullFormula(string formula)
        {
            fullFormula = formula;
        }

        public void AddKernelName(string name)
        {
            KernelsList.Add(name, "[convolv:({0,0,1})]");
        }

        /// <summary>
        /// Renames the current filter where the name changed, stores the current formula under
        /// it and writes the whole list back to the kernels file.
        /// </summary>
        public void SaveKernel(string name)
        {
            RenameKernel(name);
            KernelsList[name] = fullFormula;
            File.WriteAllLines(kernelsFile, KernelsList.Select(k => k.Key + " = " + k.Value));
        }

        /// <summary>
        /// Writes the current filter, renamed as in SaveKernel, to file as one "Name = formula" line.
        /// </summary>
        public void ExportKernel(string name, string file)
        {
            RenameKernel(name);
            File.WriteAllLines(file, new string[] { name + " = " + fullFormula });
        }

        private void RenameKernel(string name)
        {
            if (name == kernelName)
                return;
            KernelsList[name] = KernelsList[kernelName];
            KernelsList.Remove(kernelName);
            kernelName = name;
        }

        /// <summary>
        /// Called by the KernelDesigner when it closes.
        /// </summary>
        public void ReEnable()
        {
            Enabled = true;
        }

        private void kernelDesignerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Enabled = false;
            new KernelDesigner { Orig = this }.Show();
        }

        #endregion

        #region Images

        /// <summary>
        /// Opens a .hdr file as Radiance HDR, with the brightness slider, and anything else as PPM.
        /// </summary>
        public void OpenImage(string file)
        {
            bool isHdr = IsHdr(file);
            Bitmap bmp = isHdr ? HdrRdWr.ReadBitmapFromHDR(file) : PpmRdWr.ReadBitmapFromPPM(file);
            if (bmp == null)
            {
                MessageBox.Show(file + " is not a valid " + (isHdr ? "Radiance HDR" : "PPM") + " file.", "Open Error!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            pictureBox1.Image = bmp;
            saveAsToolStripMenuItem.Enabled = true;
            brightnessTrackBar.Visible = isHdr;
            if (isHdr)
            {
                brightnessTrackBar.SetRange((int)HdrRdWr.minChannel, (int)HdrRdWr.maxChannel);
                brightnessTrackBar.Value = brightnessTrackBar.Minimum;
                brightnessTrackBar_ValueChanged(null, null);
            }
        }

        /// <summary>
        /// Saves the shown image as .hdr or, for any other extension, as PPM.
        /// </summary>
        public void SaveImage(string file)
        {
            if (IsHdr(file))
                HdrRdWr.WriteBitmapToHDR(file, (Bitmap)pictureBox1.Image);
            else
                PpmRdWr.WriteBitmapToPPM(file, (Bitmap)pictureBox1.Image);
        }

        private static bool IsHdr(string file)
        {
            return Path.GetExtension(file).ToLower().Equals(".hdr");
        }

        private void openToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
                OpenImage(openFileDialog1.FileName);
        }

        private void saveAsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
                SaveImage(saveFileDialog1.FileName);
        }

        /// <summary>
        /// Re-exposes the shown HDR image: the slider's value is taken off every channel.
        /// </summary>
        private void brightnessTrackBar_ValueChanged(object sender, EventArgs e)
        {
            HdrRdWr.float2Bitmap((Bitmap)pictureBox1.Image, HdrRdWr.currentFloatData, brightnessTrackBar.Value);
            pictureBox1.Refresh();
        }

        #endregion
    }
}
