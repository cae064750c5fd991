/*
 * Drives the KernelDesigner through its named controls on a main Blurate window and checks the
 * filter formula that main holds, read back with GetFullFormula, and the kernels file. Each test
 * opens the designer on a filter by name, either Blur, Glow, Sharpen or Tint, or Dot and Spot put
 * straight into KernelsList beforehand. Dialog answers such as AnswerWith and AnswerYes are set up
 * before the action that opens the dialog. The formula strings show the shape each pass is
 * expected to take: [operation:{input block}(parameters)(conditions)].
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Blurate.Tests
{
    public class DesignerTests : Ui
    {
        /// <summary>
        /// Each test gets its own main window from NewMain, so edits made by one test never reach
        /// another test's filters.
        /// </summary>
        private readonly Blurate main = NewMain();

        /// <summary>
        /// Makes the filter current on main first, so the designer opens on it; an unknown name
        /// throws from SetKernelName.
        /// </summary>
        private KernelDesigner Open(string filter)
        {
            main.SetKernelName(filter);
            return OpenDesigner(main);
        }

        /// <summary>
        /// Counts passes by the Splitter controls inside panel1; the tests expect one per pass, for
        /// example two for Glow.
        /// </summary>
        private static int PassPanels(KernelDesigner d)
        {
            return Find<Panel>(d, "panel1").Controls.OfType<Splitter>().Count();
        }

        private static void Select<T>(KernelDesigner d, string name, object item) where T : ComboBox
        {
            Find<T>(d, name).SelectedItem = item;
        }

        [Fact]
        public void DesignerOpensOnTheCurrentFilterAndClosingEnablesTheMainWindow()
        {
            KernelDesigner d = Open("Glow");

            // Opening the designer disables main until the designer closes and calls ReEnable.
            Assert.False(main.Enabled);
            Assert.Equal(2, PassPanels(d));
            Assert.Equal("Reduce", Find<ComboBox>(d, "Pass_0_funcCmbo").Text);
            Assert.Equal("Convolv", Find<ComboBox>(d, "Pass_1_funcCmbo").Text);
            d.Close();
            Assert.True(main.Enabled);
        }

        [Fact]
        public void SwitchingFilterShowsTheOtherFilter()
        {
            KernelDesigner d = Open("Blur");
            Panel blurPass = Find<Panel>(d, "Pass_0");

            Select<ComboBox>(d, "comboBox1", "Glow");

            Assert.Equal("Glow", main.GetKernelName());
            Assert.Equal(main.KernelsList["Glow"], main.GetFullFormula());
            Assert.Equal(2, PassPanels(d));
            // Switching filter rebuilds the passes: the old pass panel is expected to be disposed,
            // not reused.
            Assert.True(blurPass.IsDisposed);
        }

        [Fact]
        public void NewAddsAndSelectsAOnePassFilter()
        {
            KernelDesigner d = Open("Blur");

            Select<ComboBox>(d, "comboBox1", "New...");

            // New... goes through AddKernelName, so the new filter carries that method's one-pass
            // default formula, and the New... entry stays last in the list.
            Assert.Equal("MyFilter1", main.GetKernelName());
            Assert.Equal("[convolv:({0,0,1})]", main.GetFullFormula());
            Assert.Equal("MyFilter1", Find<ComboBox>(d, "comboBox1").Text);
            Assert.Equal("New...", Find<ComboBox>(d, "comboBox1").Items.Cast<string>().Last());
            Assert.Equal(1, PassPanels(d));
        }

        [Fact]
        public void ChangingTheOperationWritesItsDefaultParameters()
        {
            KernelDesigner d = Open("Blur");

            Select<ComboBox>(d, "Pass_0_funcCmbo", "Color");
            // Each operation writes its own default parameters over the old ones: Color gets
            // (255,0,0,255) and turns its colour button red, and Reduce gets (60,40,1).
            Assert.Equal("[Color:(255,0,0,255)]", main.GetFullFormula());
            Assert.Equal(Color.FromArgb(255, 0, 0), Find<Button>(d, "Pass_0_ColorSetBox").BackColor);

            Select<ComboBox>(d, "Pass_0_funcCmbo", "Reduce");
            Assert.Equal("[Reduce:(60,40,1)]", main.GetFullFormula());
        }

        [Fact]
        public void ConvolutionTypesKeepTheirWeights()
        {
            KernelDesigner d = Open("Sharpen");

            Select<ComboBox>(d, "Pass_0_funcCmbo", "Convolv");

            // Switching between convolution types only renames the operation, so Sharpen keeps its
            // weights and only NrmConv changes to Convolv.
            Assert.Equal(main.KernelsList["Sharpen"].Replace("NrmConv", "Convolv"), main.GetFullFormula());
        }

        [Fact]
        public void EditingOneChannelParameterChangesOnlyIt()
        {
            KernelDesigner d = Open("Glow");

            Find<TextBox>(d, "Pass_0_extraInput_G").Text = "55";

            // Setting G to 55 rewrites just the second Reduce value, 40 to 55; Glow's second pass
            // is left untouched.
            Assert.Equal("[Reduce:(60,55,1)][Convolv:{0,0|+}({-2,0,1}{0,0,2}{2,0,1})]", main.GetFullFormula());

            d.Close();
            // Reduce can carry a weight list after its three values; editing R must change 60 to 5
            // and keep that list.
            main.KernelsList["Spot"] = "[Reduce:(60,40,1{0,0,1}{1,0,2})]";
            Find<TextBox>(Open("Spot"), "Pass_0_extraInput_R").Text = "5";
            Assert.Equal("[Reduce:(5,40,1{0,0,1}{1,0,2})]", main.GetFullFormula());
        }

        [Fact]
        public void ColorPassShowsAndTakesTheChosenColour()
        {
            KernelDesigner d = Open("Tint");
            Button box = Find<Button>(d, "Pass_0_ColorSetBox");
            Assert.Equal(Color.FromArgb(255, 128, 0), box.BackColor);

            AnswerWith("OK", "Red:", "10", "Green:", "20", "Blue:", "30");
            Raise(box, "MouseClick", new MouseEventArgs(MouseButtons.Left, 1, 2, 2, 0));

            Assert.StartsWith("[Color:(10,20,30,255)(Orig_AbsDiffThrsh:", main.GetFullFormula());
            Assert.Equal(Color.FromArgb(10, 20, 30), box.BackColor);
        }

        [Fact]
        public void InputAndMergeRewriteTheInputBlock()
        {
            KernelDesigner d = Open("Glow");
            // A pass takes its input from the original image or from an earlier pass, so pass 1
            // offers Pass0 while pass 0 offers only Original.
            Assert.Equal(new[] { "Original", "Pass0" }, Find<ComboBox>(d, "Pass_1_input1Cmbo").Items.Cast<string>());
            Assert.Equal(new[] { "Original" }, Find<ComboBox>(d, "Pass_0_input1Cmbo").Items.Cast<string>());

            // The input block reads {input,merge|operation}, where 0 names Pass0 and an empty
            // field names the original. Traced: {0,0|+} becomes {,0|+}, then {,|+}, then {,|*},
            // and finally {0,|*}.
            Select<ComboBox>(d, "Pass_1_input1Cmbo", "Original");
            Assert.Contains("[Convolv:{,0|+}(", main.GetFullFormula());
            Select<ComboBox>(d, "Pass_1_MergeCmbo", "Original");
            Assert.Contains("[Convolv:{,|+}(", main.GetFullFormula());
            Select<ComboBox>(d, "Pass_1_mergfuncCmbo", "*");
            Assert.Contains("[Convolv:{,|*}(", main.GetFullFormula());
            Select<ComboBox>(d, "Pass_1_input1Cmbo", "Pass0");
            Assert.Contains("[Convolv:{0,|*}(", main.GetFullFormula());

            // An empty merge operation drops the merge part, leaving {0}, and disables the merge
            // source.
            Select<ComboBox>(d, "Pass_1_mergfuncCmbo", "");
            Assert.Contains("[Convolv:{0}(", main.GetFullFormula());
            Assert.False(Find<ComboBox>(d, "Pass_1_MergeCmbo").Enabled);
        }

        [Fact]
        public void MergeOnAPassWithoutInputBlockCreatesOne()
        {
            KernelDesigner d = Open("Blur");

            // Blur has no input block, so choosing a merge operation inserts {,|+} ahead of its
            // weights.
            Select<ComboBox>(d, "Pass_0_mergfuncCmbo", "+");

            Assert.StartsWith("[Convolv:{,|+}({-1,-1,1}", main.GetFullFormula());
        }

        private void EnterWeight(KernelDesigner d, Control cell, string weight)
        {
            // Releasing the right button over a cell opens the weight box, which is then filled in
            // and confirmed with Enter.
            RightClick(cell, "MouseUp");
            TextBox box = Find<TextBox>(d, "PixelWeightInputTextbox");
            box.Focus();
            box.Text = weight;
            // Enter goes through the form's key handling first, as a key press from the keyboard does.
            Message press = Message.Create(box.Handle, 0x100, (System.IntPtr)Keys.Return, System.IntPtr.Zero);
            box.PreProcessMessage(ref press);
            Raise(box, "KeyUp", new KeyEventArgs(Keys.Return));
        }

        [Fact]
        public void WeightsFollowNumbersAndExpressionsOfTheSelectedCells()
        {
            main.KernelsList["Dot"] = "[Convolv:({0,0,1})]";
            KernelDesigner d = Open("Dot");
            // Cell names give column, then row, of the 3x3 grid, so each index minus one is the
            // offset: _0_0 is (-1,-1), _2_1 is (1,0) and _2_2 is (1,1).
            Button corner = Find<Button>(d, "Pass_0_neighbour_0_0");
            Button centre = Find<Button>(d, "Pass_0_neighbour_1_1");
            Button right = Find<Button>(d, "Pass_0_neighbour_2_1");
            Button edge = Find<Button>(d, "Pass_0_neighbour_2_2");

            // Ctrl-clicking edge adds it to corner's selection, so both cells get -3. New weights
            // are appended after the existing {0,0,1}, and a cell with a negative weight shows
            // red.
            corner.PerformClick();
            HoldCtrl(true);
            edge.PerformClick();
            HoldCtrl(false);
            EnterWeight(d, edge, "-3");
            Assert.Equal("[Convolv:({0,0,1}{-1,-1,-3}{1,1,-3})]", main.GetFullFormula());
            Assert.Equal(Color.FromArgb(255, 0, 0), corner.BackColor);

            centre.PerformClick();
            HoldCtrl(true);
            right.PerformClick();
            edge.PerformClick();
            HoldCtrl(false);
            // The expression is evaluated for each selected cell with x and y as its offset:
            // centre gives round(10*e^0)=10, right gives round(10*e^-1)=4 and edge gives
            // round(10*e^-2)=1. Cells that already had a weight are removed and re-appended in
            // selection order.
            EnterWeight(d, centre, "round(10*exp(-(x*x+y*y)))");
            Assert.Equal("[Convolv:({-1,-1,-3}{0,0,10}{1,0,4}{1,1,1})]", main.GetFullFormula());

            centre.PerformClick();
            // q is not a defined symbol, so the evaluation fails and the formula must stay as it
            // was.
            EnterWeight(d, centre, "q*x");
            Assert.Equal("[Convolv:({-1,-1,-3}{0,0,10}{1,0,4}{1,1,1})]", main.GetFullFormula());

            HoldCtrl(true);
            right.PerformClick();
            edge.PerformClick();
            HoldCtrl(false);
            // Centre, right and edge are selected, and each is expected to store -1.5 as -1.
            EnterWeight(d, centre, "-1.5");
            Assert.Equal("[Convolv:({-1,-1,-3}{0,0,-1}{1,0,-1}{1,1,-1})]", main.GetFullFormula());

            centre.PerformClick();
            // Re-entering a single existing weight removes its entry and appends it again, so
            // {0,0,-1} moves to the end.
            EnterWeight(d, centre, "-1");
            Assert.Equal("[Convolv:({-1,-1,-3}{1,0,-1}{1,1,-1}{0,0,-1})]", main.GetFullFormula());
            Assert.Equal(Color.FromArgb(255, 0, 0), centre.BackColor);
        }

        [Fact]
        public void PlainClickReplacesTheSelectionAndCtrlClickTogglesACell()
        {
            main.KernelsList["Dot"] = "[Convolv:({0,0,1})]";
            KernelDesigner d = Open("Dot");
            Button a = Find<Button>(d, "Pass_0_neighbour_0_0");
            Button b = Find<Button>(d, "Pass_0_neighbour_0_1");

            // Ctrl-clicking a while it is selected removes it from the selection. The plain clicks
            // then replace the selection with b, then with a, so only a gets the weight and b
            // loses the yellow highlight.
            a.PerformClick();
            HoldCtrl(true);
            b.PerformClick();
            a.PerformClick();
            HoldCtrl(false);
            b.PerformClick();
            a.PerformClick();
            EnterWeight(d, a, "2");

            Assert.Equal("[Convolv:({0,0,1}{-1,-1,2})]", main.GetFullFormula());
            Assert.NotEqual(Color.Yellow, b.BackColor);
        }

        [Fact]
        public void ExpandingTheGridRedrawsThePassOneCellWiderEachSide()
        {
            KernelDesigner d = Open("Blur");
            Assert.Empty(d.Controls.Find("Pass_0_neighbour_4_4", true));

            // Widening gives a 5x5 grid and a further expand button; with the centre now at _2_2,
            // cells _1_1 and _3_3 are expected to show the same colour.
            Find<Button>(d, "expandButton_1").PerformClick();

            Find<Button>(d, "Pass_0_neighbour_4_4");
            Find<Button>(d, "expandButton_2");
            Assert.Equal(Find<Button>(d, "Pass_0_neighbour_3_3").BackColor, Find<Button>(d, "Pass_0_neighbour_1_1").BackColor);
        }

        [Fact]
        public void ConditionsAreAddedEditedAndRemoved()
        {
            KernelDesigner d = Open("Blur");
            string blur = main.GetFullFormula();
            Panel pass = Find<Panel>(d, "Pass_0");

            // Adding a condition rebuilds the pass panel and appends a default absolute-difference
            // condition before the closing bracket.
            Find<Button>(d, "Pass_0_addCond").PerformClick();
            Assert.True(pass.IsDisposed);
            Assert.Equal(blur.TrimEnd(']') + "(Orig_AbsDiffThrsh:{240,203,187,255}-{80, 80, 80, 10})]", main.GetFullFormula());
            Select<ComboBox>(d, "Pass_0_CondSrc_0", "Source");
            Select<ComboBox>(d, "Pass_0_CondFunc_0", "PrcntDiffThrsh");
            // Comparing to Origin empties the colour braces and hides the colour button.
            // FixedColor brings the colour back, and the threshold slider writes its value into
            // all four slots.
            Select<ComboBox>(d, "Pass_0_CondCompTo_0", "Origin");
            Assert.EndsWith("(Src_PrcntDiffThrsh:{}-{80, 80, 80, 10})]", main.GetFullFormula());
            Assert.False(Find<Button>(d, "Pass_0_CondColorBox_0").Visible);
            Select<ComboBox>(d, "Pass_0_CondCompTo_0", "FixedColor");
            Find<TrackBar>(d, "Pass_0_thresh_0").Value = 100;
            Assert.EndsWith("(Src_PrcntDiffThrsh:{240,203,187,255}-{100,100,100,100})]", main.GetFullFormula());

            AnswerWith("OK", "Red:", "1", "Green:", "2", "Blue:", "3");
            Raise(Find<Button>(d, "Pass_0_CondColorBox_0"), "MouseClick", new MouseEventArgs(MouseButtons.Left, 1, 2, 2, 0));
            Assert.EndsWith("(Src_PrcntDiffThrsh:{1,2,3,255}-{100,100,100,100})]", main.GetFullFormula());

            // Removing a condition asks for confirmation; after Yes the formula is plain Blur
            // again and the condition's controls are gone.
            AnswerYes();
            Find<Button>(d, "Pass_0_RemCond_0").PerformClick();
            Assert.Equal(blur, main.GetFullFormula());
            Assert.Empty(d.Controls.Find("Pass_0_CondSrc_0", true));
        }

        [Fact]
        public void SecondConditionIsEditedInPlace()
        {
            // Tint already has one condition, so the added one is index 1, and choosing Dest. must
            // change only that condition to Dest_.
            KernelDesigner d = Open("Tint");
            Find<Button>(d, "Pass_0_addCond").PerformClick();

            Select<ComboBox>(d, "Pass_0_CondSrc_1", "Dest.");

            Assert.Equal("[Color:(255,128,0,255)(Orig_AbsDiffThrsh:{240,203,187,255}-{80, 80, 80, 10})(Dest_AbsDiffThrsh:{240,203,187,255}-{80, 80, 80, 10})]", main.GetFullFormula());
        }

        private void PassMenu(KernelDesigner d, int pass, string item)
        {
            // The pass menu opens on a right-button press over a pass panel; the menu item is then
            // picked by its text.
            RightClick(Find<Panel>(d, "Pass_" + pass), "MouseDown");
            Field<ContextMenuStrip>(d, "contextMenuStrip1").Items.Cast<ToolStripItem>().Single(i => i.Text == item).PerformClick();
        }

        [Fact]
        public void PassMenuAddsCopiesPastesAndDeletesPasses()
        {
            KernelDesigner d = Open("Glow");
            string reduce = "[Reduce:(60,40,1)]", convolv = "[Convolv:{0,0|+}({-2,0,1}{0,0,2}{2,0,1})]";

            Panel pass = Find<Panel>(d, "Pass_0");
            // New inserts the default one-pass step right after the clicked pass. Paste on pass 2
            // appends the copy of pass 0 after it, and Delete removes pass 1 once confirmed.
            PassMenu(d, 0, "New");
            Assert.Equal(reduce + "[convolv:({0,0,1})]" + convolv, main.GetFullFormula());
            Assert.Equal(3, PassPanels(d));
            Assert.True(pass.IsDisposed);

            PassMenu(d, 0, "Copy");
            PassMenu(d, 2, "Paste");
            Assert.Equal(reduce + "[convolv:({0,0,1})]" + convolv + reduce, main.GetFullFormula());

            AnswerYes();
            PassMenu(d, 1, "Delete");
            Assert.Equal(reduce + convolv + reduce, main.GetFullFormula());
        }

        [Fact]
        public void PasteIsOfferedOnlyAfterCopyAndTheLastPassIsNotDeleted()
        {
            KernelDesigner d = Open("Blur");
            string blur = main.GetFullFormula();
            RightClick(Find<Panel>(d, "Pass_0"), "MouseDown");
            // Paste, the third item, stays disabled until a pass has been copied.
            Assert.False(Field<ContextMenuStrip>(d, "contextMenuStrip1").Items[2].Enabled);

            string refusal = null;
            // Deleting the only pass is refused with a message and leaves the formula as it was.
            Answer(m => { refusal = Field<string>(m, "msgbox_text"); m.DialogResult = DialogResult.OK; });
            PassMenu(d, 0, "Delete");

            Assert.Equal("Need at least one valid pass", refusal);
            Assert.Equal(blur, main.GetFullFormula());
        }

        [Fact]
        public void SaveStoresTheRenamedFilterInTheKernelsFile()
        {
            KernelDesigner d = Open("Glow");
            // Save renames Glow to the name typed in the filter box and stores the edited formula.
            // The file keeps its four lines, the old name is gone, and a fresh main window reads
            // the new entry back.
            Find<TextBox>(d, "Pass_0_extraInput_B").Text = "7";
            Find<ComboBox>(d, "comboBox1").Text = "Glow2";

            AnswerYes();
            Find<Button>(d, "button2").PerformClick();

            string[] lines = File.ReadAllLines(KernelsFile);
            Assert.Contains("Glow2 = [Reduce:(60,40,7)][Convolv:{0,0|+}({-2,0,1}{0,0,2}{2,0,1})]", lines);
            Assert.DoesNotContain(lines, l => l.StartsWith("Glow ="));
            Assert.Equal(4, lines.Length);
            Assert.Equal("[Reduce:(60,40,7)][Convolv:{0,0|+}({-2,0,1}{0,0,2}{2,0,1})]", NewMain().KernelsList["Glow2"]);
        }

        [Fact]
        public void ExportWritesTheFilterToTheChosenFile()
        {
            KernelDesigner d = Open("Tint");
            string file = Path.Combine(Dir, "tint.blrtfltr");

            // The name is unchanged, so ExportKernel's rename does nothing and the file holds only
            // the one Tint line.
            AnswerWith("Save", "File name:", file);
            Find<Button>(d, "button3").PerformClick();

            Assert.Equal(new[] { "Tint = " + main.KernelsList["Tint"] }, File.ReadAllLines(file));
        }
    }
}
