using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Blurate.Tests
{
    /// <summary>
    /// Drives the real windows under Xvfb: keeps the shipped kernels file as it was, answers
    /// modal dialogs from a timer and closes every window after each test.
    /// </summary>
    public abstract class Ui : IDisposable
    {
        protected static readonly string KernelsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kernels.txt");
        private readonly string shippedKernels = File.ReadAllText(KernelsFile);
        /// <summary>
        /// Made anew for each test but never removed, so that the file dialogs' last folder stays.
        /// </summary>
        protected static readonly string Dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "files");
        private Timer answering;
        private readonly Timer guard = new Timer { Interval = 2000 };
        private string unanswered;

        protected Ui()
        {
            // The file dialogs fall back to the desktop when their last folder is gone.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            if (Directory.Exists(Dir))
                Directory.Delete(Dir, true);
            Directory.CreateDirectory(Dir);
            // A dialog that no answer expects is closed, and the test fails, instead of waiting.
            guard.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    unanswered = f.Text;
                    f.DialogResult = DialogResult.Cancel;
                }
            };
            guard.Start();
        }

        public void Dispose()
        {
            if (answering != null)
                answering.Dispose();
            foreach (Form f in Application.OpenForms.Cast<Form>().Reverse().ToList())
                f.Close();
            File.WriteAllText(KernelsFile, shippedKernels);
            guard.Dispose();
            Assert.True(unanswered == null, "Dialog left open: " + unanswered);
        }

        protected static Blurate NewMain()
        {
            Blurate main = new Blurate();
            main.Show();
            return main;
        }

        protected static void ClickMenu(Blurate main, string text)
        {
            foreach (ToolStripMenuItem item in main.MainMenuStrip.Items)
                foreach (ToolStripItem sub in new ToolStripItem[] { item }.Concat(item.DropDownItems.Cast<ToolStripItem>()))
                    if (sub.Text == text)
                    {
                        sub.PerformClick();
                        return;
                    }
            throw new ArgumentException(text);
        }

        protected static KernelDesigner OpenDesigner(Blurate main)
        {
            ClickMenu(main, "Kernel designer");
            return Application.OpenForms.OfType<KernelDesigner>().Single();
        }

        protected static T Find<T>(Control root, string name) where T : Control
        {
            return (T)root.Controls.Find(name, true).Single();
        }

        protected static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// Raises a control's event as the windowing system does, through its On... method.
        /// </summary>
        protected static void Raise(Control c, string evt, EventArgs e)
        {
            typeof(Control).GetMethod("On" + evt, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
        }

        protected static void RightClick(Control c, string evt)
        {
            Raise(c, evt, new MouseEventArgs(MouseButtons.Right, 1, 2, 2, 0));
        }

        /// <summary>
        /// Holds or releases Ctrl in the X11 keyboard state that Control.ModifierKeys reads.
        /// </summary>
        protected static void HoldCtrl(bool down)
        {
            Type x11 = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11");
            object keyboard = x11.GetField("Keyboard", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Field<byte[]>(keyboard, "key_state_table")[(int)Keys.ControlKey] = (byte)(down ? 0x80 : 0);
        }

        /// <summary>
        /// The next modal dialog that opens is handed to answer, which must close it.
        /// </summary>
        protected void Answer(Action<Form> answer)
        {
            answering = new Timer { Interval = 50 };
            answering.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (dialog == null)
                    return;
                ((Timer)s).Stop();
                answer(dialog);
            };
            answering.Start();
        }

        protected void AnswerYes()
        {
            Answer(d => d.DialogResult = DialogResult.Yes);
        }

        /// <summary>
        /// Fills in the boxes beside the given labels, then presses the named button.
        /// </summary>
        protected void AnswerWith(string button, params string[] labelsAndValues)
        {
            Answer(d =>
            {
                for (int i = 0; i < labelsAndValues.Length; i += 2)
                {
                    Label label = d.Controls.OfType<Label>().First(l => l.Text == labelsAndValues[i]);
                    Control box = d.Controls.Cast<Control>().Where(c => (c is TextBox || c is ComboBox) && c.Left > label.Left)
                        .OrderBy(c => Math.Abs(c.Top - label.Top)).ThenBy(c => c.Left).First();
                    Raise(box, "KeyPress", new KeyPressEventArgs(labelsAndValues[i + 1].Last()));
                    box.Text = labelsAndValues[i + 1];
                }
                d.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
            });
        }
    }
}
