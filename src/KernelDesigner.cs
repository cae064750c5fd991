/*
 * Provides an editor window for a multi-pass image filter whose whole definition is one formula
 * string held by Orig, where each pass is a bracketed piece such as
 * "[convolv:{in,src|fn}(params)(condition)...]". drawFormula splits that string on ']', parses
 * each pass into a kernel weight grid and option values, and constructPass builds a panel of
 * controls for it. Nearly every control handler reads the current formula from Orig, finds its
 * pass by summing the lengths of the earlier ']'-separated pieces, splices in the edited text and
 * writes it back with SetFullFormula, so the string rather than the controls is the source of
 * truth. Edits that change the layout clear the panels and call drawFormula again, and control
 * names of the form "Pass_N_..." carry the pass and condition numbers that handlers parse back.
 * KernelDesigner_Load reads Orig, so it must be assigned before the form loads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Blurate
{
    public partial class KernelDesigner : Form
    {
        /// <summary>
        /// Owner object: it supplies the kernel list, the current kernel name and the formula, and
        /// it receives every edit through SetFullFormula.
        /// </summary>
        public Blurate Orig;
        /// <summary>
        /// Entries of each pass's operation combo; drawFormula capitalises the parsed type's first
        /// letter so that it can match one of these.
        /// </summary>
        string[] funcNameList = new string[] { "Convolv", "NrmConv", "Color", "Reduce", "Scale", "Exp10", "Log10", "Pow"};
        /// <summary>
        /// Merge operators offered per pass; the empty entry means no merge, which also disables
        /// that pass's merge-source combo.
        /// </summary>
        string[] MergeFuncList = new string[] { "", "+", "-", "a-", "^+", "*", "/" };

        /// <summary>
        /// Cells currently selected in the kernel grids, each mapped to the back colour it had
        /// before being highlighted yellow, so the colour can be restored when it is deselected.
        /// </summary>
        Dictionary<Control, Color> selectedControls = new Dictionary<Control, Color>();
        /// <summary>
        /// Per pass, the weight grid shown by the cells, indexed [offset + x, offset + y] where
        /// offset is half the grid width; drawFormula rebuilds it from convolvLis.
        /// </summary>
        List<double[,]> convolvVals = new List<double[,]>();
        /// <summary>
        /// Per pass, the odd grid width 2 * offset + 1; a full redraw resizes the list to the piece
        /// count and seeds new entries with 5.
        /// </summary>
        List<int> chosenWidth = new List<int>();
        /// <summary>
        /// Per pass, the kernel entries parsed from the formula as {x offset, y offset, integer
        /// weight}; reallocated on each full redraw and edited in place by the weight popup.
        /// </summary>
        List<int[]>[] convolvLis;

        /// <summary>
        /// Side length of a grid cell; set from the first cell of each pass and shrunk for grids
        /// wider than 7, so it reflects whichever pass was drawn last.
        /// </summary>
        private int btSize = 5;
        /// <summary>
        /// Height of an unscaled button, measured from the first grid cell, and used as the size
        /// unit for every other control and for the form's padding.
        /// </summary>
        private int origBtnSize = 5;
        /// <summary>
        /// Default cell back colour, captured from a freshly created cell; the weight popup
        /// restores it when a weight is set to 0.
        /// </summary>
        private Color ClearButtonColor;
        /// <summary>
        /// Index in comboBox1 of the kernel last selected; Save and Export rename that item to the
        /// combo's current text.
        /// </summary>
        private int lastValidFilterIndex = 1;
        /// <summary>
        /// Evaluates weight expressions typed into the popup; its symbol and function handlers are
        /// attached in KernelDesigner_Load.
        /// </summary>
        private Eval expressionEvaluator;

        /// <summary>
        /// Text of the copied pass including its closing ']'; while it is blank, Paste is disabled
        /// in the context menu.
        /// </summary>
        private string lastCopiedKern = "";
        /// <summary>
        /// Pass number of the panel last right-clicked, read by the New, Copy, Paste and Delete
        /// menu items.
        /// </summary>
        private int currentContextKern = -1;     // negative one = "none"
        public KernelDesigner()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets up the expression evaluator, fills the kernel combo, which draws the current
        /// kernel, and parks the two helper buttons.
        /// </summary>
        private void KernelDesigner_Load(object sender, EventArgs e)
        {
            
            // make sure the expression evaluator can handle things like pi and e, and functions like SQRT or EXP
            expressionEvaluator = new Eval();
            // Only pi and e are resolved, case-insensitively; any other name, including x and y,
            // is marked undefined, which is why the popup replaces x and y with numbers before
            // evaluating.
            expressionEvaluator.ProcessSymbol += new Eval.ProcessSymbolHandler((s, el) =>
            {
                if (String.Compare(el.Name, "pi", true) == 0) // ignore case
                    el.Result = Math.PI;    // define PI
                else if (String.Compare(el.Name, "e", true) == 0) // ignore case
                    el.Result = Math.E; // define E
                else
                    el.Status = SymbolStatus.UndefinedSymbol; // unknown symbol
            });

            // Supports abs, pow, round, sqrt and exp, matched case-insensitively; pow needs
            // exactly two arguments and the others one, otherwise the status reports a wrong
            // parameter count.
            expressionEvaluator.ProcessFunction += new Eval.ProcessFunctionHandler((s, el) =>
            {
                // FunctionEventArgs has Name, Parameters, Result, Status

                if (String.Compare(el.Name, "abs", true) == 0) // ignore case
                {
                    // check if parameter count is okay
                    if (el.Parameters.Count == 1)
                    {
                        el.Result = Math.Abs(el.Parameters[0]); // do a user defined abs
                    }
                    else
                        el.Status = FunctionStatus.WrongParameterCount;
                }
                else if (String.Compare(el.Name, "pow", true) == 0) // ignore case
                {
                    // check if parameter count is okay
                    if (el.Parameters.Count == 2)
                    {
                        el.Result = Math.Pow(el.Parameters[0], el.Parameters[1]);
                    }
                    else
                        el.Status = FunctionStatus.WrongParameterCount;
                }
                else if (String.Compare(el.Name, "round", true) == 0) // ignore case
                {
                    // check if parameter count is okay
                    if (el.Parameters.Count == 1)
                    {
                        // Math.Round on a double rounds halves to the even neighbour, so
                        // round(2.5) gives 2 and round(3.5) gives 4.
                        el.Result = Math.Round(el.Parameters[0]);
                    }
                    else
                        el.Status = FunctionStatus.WrongParameterCount;
                }
                else if (String.Compare(el.Name, "sqrt", true) == 0) // ignore case
                {
                    // check if parameter count is okay
                    if (el.Parameters.Count == 1)
                    {
                        el.Result = Math.Sqrt(el.Parameters[0]);
                    }
                    else
                        el.Status = FunctionStatus.WrongParameterCount;
                }
                else if (String.Compare(el.Name, "exp", true) == 0) // ignore case
                {
                    // check if parameter count is okay
                    if (el.Parameters.Count == 1)
                    {
                        el.Result = Math.Exp(el.Parameters[0]);
                    }
                    else
                        el.Status = FunctionStatus.WrongParameterCount;
                }
                else
                    el.Status = FunctionStatus.UndefinedFunction;
            });
            // Kernel names come from the keys of Orig.KernelsList, in its enumeration order.
            for (int i = 0; i < Orig.KernelsList.Count; i++)
            {
                comboBox1.Items.Add(Orig.KernelsList.Keys.ElementAt(i));
            }
            // When the name is in the list, selecting it raises comboBox1_SelectedIndexChanged,
            // which draws its formula; "New..." is added afterwards so it sits last.
            comboBox1.SelectedItem = Orig.GetKernelName();
            comboBox1.Items.Add("New...");
            // dummyesc is the form's CancelButton; dummybutton is no AcceptButton, since Mono moves
            // the focus to it on Enter and hides the weight popup before the Enter reaches it.
            // Moving them behind button2 keeps them out of the toolbar layout.
            dummybutton.Location = button2.Location;
            dummybutton.SendToBack();
            dummyesc.Location = button2.Location;
            dummyesc.SendToBack();
        }
        /// <summary>
        /// Closing the designer hands control back to the owner through ReEnable.
        /// </summary>
        private void KernelDesigner_Closed(object sender, EventArgs e)
        {

            Orig.ReEnable();
        }
        /// <summary>
        /// Builds or refreshes pass panels from Orig's formula. With (-1, -1) it rebuilds every
        /// pass: convolvLis is reallocated, chosenWidth is resized to the piece count, and a new
        /// Splitter holding a "Pass_N" panel is added to panel1 for each pass, so callers clear
        /// panel1 first. With (p, size) only pass p is parsed again and redrawn into its existing
        /// panel with a grid offset of size, which is how the expand button enlarges a grid.
        /// Afterwards the form is sized to the panels' total width and the tallest pass.
        /// </summary>
        private void drawFormula(int specificPass, int specificMaxSize)
        {
            string formula = Orig.GetFullFormula();
            // Splitting on ']' leaves the text after the last ']' as a final, usually empty,
            // piece; it is counted in passes.Length but skipped in the loop below.
            string[] passes = formula.Split(']');

            if (specificMaxSize == -1)
            {
                convolvLis = new List<int[]>[passes.Length];
                // New passes get width 5 and surplus entries are dropped from the front, so the
                // list length matches the piece count.
                while (chosenWidth.Count < passes.Length)
                    chosenWidth.Add(5);
                while (chosenWidth.Count > passes.Length)
                    chosenWidth.RemoveAt(0);
            }
            // Largest absolute weight per pass, used as the full-strength point for cell shading.
            int[] maxVal = new int[passes.Length];
            Array.Clear(maxVal, 0, maxVal.Length);
            int start = 0;
            int end = passes.Length;
            if (specificPass != -1)
            {
                start = specificPass;
                end = specificPass + 1;
            }
            // Floor for the form's client height; raised below to the tallest pass height.
            int maxHeight = 100;
            for (int i = start; i < end; i++)
            {
                int chosenIndex = -1;
                string currPass = passes[i].Trim();
                if (currPass.Length == 0)
                    continue;
                // Takes the text between the leading '[' and the ':'; the second Substring uses
                // the colon's index in the whole piece minus one, which equals the type length
                // only when '[' is the first character. "[convolv:({0,0,1})" yields "convolv".
                string currType = currPass.Substring(currPass.IndexOf('[') + 1).Substring(0, currPass.IndexOf(':') - 1).Trim();
                // Maps the type to a parsing category: 1 means the parentheses hold only kernel
                // entries, while 0, 2, 3, 6, 7 and 8 mean they start with up to three
                // comma-separated parameters. Exp10 and Log10 map to 4 and 5, which neither branch
                // below parses, so their entry lists stay empty; an unknown type keeps -1.
                switch (currType.ToLower())
                {
                    case "color":
                        chosenIndex = 0;
                        break;
                    case "nrmconv":
                        chosenIndex = 1;
                        break;
                    case "convolv":
                        chosenIndex = 1;
                        break;
                    case "reduce":
                        chosenIndex = 2;
                        break;
                    case "scale":
                        chosenIndex = 3;
                        break;
                    case "exp10":
                        chosenIndex = 4;
                        break;
                    case "log10":
                        chosenIndex = 5;
                        break;
                    case "pow":
                        chosenIndex = 6;
                        break;
                    case "min":
                        chosenIndex = 7;
                        break;
                    case "max":
                        chosenIndex = 8;
                        break;
                }
                // Keeps the text after the colon: an optional "{...}" input block, then the
                // parameter parentheses, then any condition parentheses.
                currPass = currPass.Substring(currPass.IndexOf(':') + 1).Trim();
                List<string> inp_buff = new List<string>();
                // The input block is split on commas: the first field is the input pass number
                // (empty for the original image) and the second is "mergeSource|mergeOperator",
                // both read by constructPass.
                if (currPass.StartsWith("{"))
                {
                    string[] inp = currPass.Substring(1, currPass.IndexOf('}') - 1).Trim().Split(',');
                    for (int j = 0; j < inp.Length; j++)
                        inp_buff.Add(inp[j]);
                    currPass = currPass.Substring(currPass.IndexOf('}') + 1).Trim();
                }
                convolvLis[i] = new List<int[]>();

                string[] extraInfo = new string[]{ };
                bool exceptionFlag = false;
                // These types keep their parameters in the first parentheses, split into at most
                // three parts so anything after the second comma stays in the third.
                // "(255,0,0,255)" gives "255", "0" and "0,255".
                if (chosenIndex == 0 || chosenIndex == 2 || chosenIndex == 3 || chosenIndex == 6 || chosenIndex == 7 || chosenIndex == 8 ) //reductionfilter
                {
                    extraInfo = currPass.Substring(1, currPass.IndexOf(')') - 1).Split(new char[] { ',' }, 3);
                    // Kernel entries following the parameters are cut from the third part, and
                    // exceptionFlag makes the next block parse them as entries.
                    if (extraInfo[extraInfo.Length - 1].Contains('{'))
                    {
                        extraInfo[extraInfo.Length - 1] = extraInfo[extraInfo.Length - 1].Substring(0, extraInfo[extraInfo.Length - 1].IndexOf('{'));
                        exceptionFlag = true;
                    }
                }
                if (chosenIndex == 1 || exceptionFlag)
                {
                    // Rebuilds the text as "(" followed by everything from the first '{', so the
                    // entry loop sees the same shape as a pure kernel list.
                    if (exceptionFlag)
                        currPass = "(" + currPass.Substring(currPass.IndexOf('{'));
                    // Entries are read one "{x,y,w}" at a time until the text no longer starts
                    // with '{'; each field goes through int.Parse, so a fractional weight throws a
                    // FormatException here.
                    string expoPart = currPass.Substring(1, currPass.IndexOf(')') - 1).Trim();
                    while (expoPart.Length > 0 && expoPart[0] == '{')
                    {
                        string[] internalParams = expoPart.Substring(1, expoPart.IndexOf('}') - 1).Split(',');
                        convolvLis[i].Add(new int[] { //[x][y][strength]
                        int.Parse(internalParams[0]),
                        int.Parse(internalParams[1]),
                        int.Parse(internalParams[2])
                        });
                        expoPart = expoPart.Substring(expoPart.IndexOf('}') + 1).Trim();
                    }
                }
                // The grid offset is at least 1, a 3x3 grid; a full redraw grows it to the largest
                // absolute x or y, while a single-pass redraw takes the caller's size. Entries
                // {0,0,1} and {2,-1,3} give offset 2 and width 5.
                int maxOffset = 1;
                if (specificPass == -1)
                {
                    for (int k = 0; k < convolvLis[i].Count; k++)
                    {
                        if (Math.Abs(convolvLis[i][k][0]) > maxOffset)
                            maxOffset = Math.Abs(convolvLis[i][k][0]);
                        if (Math.Abs(convolvLis[i][k][1]) > maxOffset)
                            maxOffset = Math.Abs(convolvLis[i][k][1]);
                    }
                }
                else
                    maxOffset = specificMaxSize;
                chosenWidth[i] = maxOffset * 2 + 1;
                // Adds a grid when this pass has none yet, otherwise replaces it; the new array
                // starts zeroed.
                if (convolvVals.Count < i + 1)
                    convolvVals.Add(new double[chosenWidth[i], chosenWidth[i]]);
                else
                    convolvVals[i] = new double[chosenWidth[i], chosenWidth[i]];
                Array.Clear(convolvVals[i], 0, convolvVals[i].Length);
                // Places each weight at [offset + x, offset + y]: with offset 2, entry {2,-1,3}
                // lands at [4,1]. A duplicate position keeps the later weight, while maxVal still
                // counts both.
                for (int k = 0; k < convolvLis[i].Count; k++)
                {
                    convolvVals[i][maxOffset + convolvLis[i][k][0], maxOffset + convolvLis[i][k][1]] = convolvLis[i][k][2];
                    if (maxVal[i] < Math.Abs(convolvLis[i][k][2]))
                        maxVal[i] = Math.Abs(convolvLis[i][k][2]);
                }


                // What is left after the parameter parentheses is the condition list handed to
                // constructPass.
                currPass = currPass.Substring(currPass.IndexOf(')') + 1).Trim();

                Splitter mainSplitter = null;
                Panel main = null;
                // A full redraw creates the pass container; the names "Split_N" and "Pass_N" let
                // handlers recover the pass number and let a single-pass redraw find the panel
                // again.
                if (specificPass == -1)
                {
                    mainSplitter = new Splitter();
                    mainSplitter.Name = "Split_" + i;
                    mainSplitter.BorderStyle = BorderStyle.Fixed3D; // draw borders
                    mainSplitter.Cursor = Cursor.Current;
                    main = new Panel();
                    mainSplitter.Controls.Add(main);
                    main.Dock = DockStyle.Fill;
                    main.Name = "Pass_" + i;
                    main.AutoScroll = true;
                    // A right-click records this pass for the context menu, whose Copy, Paste, New
                    // and Delete items act on it, and opens the menu at the click point.
                    main.MouseDown += (s, ex) =>
                    {
                        if (ex.Button == MouseButtons.Right)
                        {
                            try
                            {
                                currentContextKern = int.Parse(((Control)s).Name.Split('_')[1]);
                            }
                            finally
                            {
                                // Paste is enabled only once a pass has been copied.
                                if (lastCopiedKern.Trim().Length == 0)
                                    pasteToolStripMenuItem.Enabled = false;
                                else
                                    pasteToolStripMenuItem.Enabled = true;
                                contextMenuStrip1.Show((Control)s, ex.Location);
                            }
                        }
                        else
                        {
                            ((Control)s).Focus();
                        }
                        // Any mouse down on the pass panel also closes the weight popup.
                        dummyesc_Click(null, null);
                    };
                    panel1.Controls.Add(mainSplitter);
                }
                else
                {
                    // A single-pass redraw reuses the existing panel, which the caller has already
                    // emptied; Find searches all nested controls.
                    main = (Panel)Controls.Find("Pass_" + specificPass, true)[0];
                }

                // "convolv" becomes "Convolv", so the operation combo shows the matching list
                // entry.
                currType = currType.First().ToString().ToUpper() + currType.Substring(1);
                int thisMaxHeight = constructPass(main, maxVal[i], maxOffset, currType, inp_buff, i, currPass, extraInfo);

                // The splitter is sized to the grid plus room for three unscaled buttons, using
                // the cell size that constructPass just set.
                main.Parent.Width = chosenWidth[i] * btSize + 3 * origBtnSize;
                if (thisMaxHeight > maxHeight)
                    maxHeight = thisMaxHeight;
            }
            // The form width is the sum of the widths of all of panel1's children, the pass
            // splitters.
            int mainPanelWidth = 0;
            foreach (Control c in panel1.Controls)
            {
                mainPanelWidth += c.Size.Width;
            }
            // The limit is lifted so that the new Size can be applied, then pinned to it so the
            // window cannot be enlarged beyond its content; a single-pass redraw never shrinks the
            // height.
            MaximumSize = new Size(int.MaxValue, int.MaxValue);
            if (specificPass != -1)
            {
                if (Size.Height > maxHeight + origBtnSize)
                    maxHeight = Size.Height - origBtnSize;
            }
            Size = new Size(mainPanelWidth + origBtnSize, maxHeight + origBtnSize);
            MaximumSize = Size;
        }
        /// <summary>
        /// Fills one pass panel top to bottom and returns the height used: operation combo,
        /// per-channel parameter boxes for Reduce, Scale and Pow, input-pass combo, kernel grid
        /// with its expand button, merge source and operator, one block per condition, and an
        /// add-condition button. Top tracks the next free y position. Each control's name is
        /// prefixed with the panel name so its handler can parse the pass number, and each handler
        /// edits that pass's formula text. k indexes chosenWidth, maxVal scales the cell colours,
        /// and maxSize is handed on to the expand button.
        /// </summary>
        private int constructPass(Panel starting, int maxVal, int maxSize, string funcName, List<string> inpBuff, int k, string conditions, string[] extraInfo)
        { //returns height of pass
            int Top = 0;
            Label functionLabel = new Label();
            functionLabel.Name = starting.Name + "_lbl";
            // "Pass_2" is shown as "Pass2:".
            functionLabel.Text = starting.Name.Replace("_", "") + ":";
            starting.Controls.Add(functionLabel);
            functionLabel.Parent = starting;
            Top = functionLabel.Height;
            functionLabel.Left = 0;
            functionLabel.Top = 0;

            // function name
            ComboBox funcCmbo = new System.Windows.Forms.ComboBox();
            funcCmbo.Name = starting.Name + "_funcCmbo";
            funcCmbo.Items.AddRange(funcNameList);
            funcCmbo.Text = funcName;
            funcCmbo.DropDownStyle = ComboBoxStyle.DropDownList;
            starting.Controls.Add(funcCmbo);
            funcCmbo.Parent = starting;
            funcCmbo.Left = 0;
            funcCmbo.Top = Top;
            toolTip1.SetToolTip(funcCmbo, "Choose operation type");
            Top += funcCmbo.Height;
            // Changing the operation rewrites the type name in the formula. Switching between two
            // types containing "conv", "min" or "max" keeps the parentheses, since both hold
            // kernel entries; any other change replaces the first parentheses with default
            // parameters, empty for kernel types, Exp10 and Log10, and redraws this pass.
            funcCmbo.SelectedIndexChanged += (s, ex) =>
                {
                    // get what that is passed in question
                    int passNum = int.Parse(((Control)s).Parent.Name.Split('_')[1]);
                    string fullFormula = Orig.GetFullFormula();

                    string[] passes = fullFormula.Split(']');
                    int indx = 0;
                    // Each earlier piece contributes its length plus the ']' that Split removed,
                    // so indx lands on this pass's '['.
                    for (int i = 0; i < passNum; i++)
                        indx += passes[i].Length + 1;

                    string startFromHere = fullFormula.Substring(indx);
                    int typeEnd = startFromHere.IndexOf(":");
                    bool specialCaseBefore = startFromHere.Substring(0, typeEnd).ToLower().Contains("conv");
                    specialCaseBefore |= startFromHere.Substring(0, typeEnd).ToLower().Contains("min");
                    specialCaseBefore |= startFromHere.Substring(0, typeEnd).ToLower().Contains("max");
                    bool specialCaseAfter = ((ComboBox)s).SelectedItem.ToString().ToLower().Contains("conv");
                    specialCaseAfter |= ((ComboBox)s).SelectedItem.ToString().ToLower().Contains("min");
                    specialCaseAfter |= ((ComboBox)s).SelectedItem.ToString().ToLower().Contains("max");
                    string whatToSend = fullFormula.Substring(0, indx);
                    // Keeps everything from the colon on: "[reduce:(60,40,1)" changed to Scale
                    // first becomes "[Scale:(60,40,1)".
                    whatToSend += "[" + ((ComboBox)s).SelectedItem.ToString() + fullFormula.Substring(indx + typeEnd);
                    if(specialCaseBefore && specialCaseAfter)
                        Orig.SetFullFormula(whatToSend);
                    else
                    {
                        int paraFirst = whatToSend.Substring(indx).IndexOf("(");
                        int paraLast = whatToSend.Substring(indx).IndexOf(")");
                        string parameters = "";
                        string newType = ((ComboBox)s).SelectedItem.ToString().ToLower();
                        if (newType.Equals("color"))
                            parameters = "255,0,0,255";
                        else if (newType.Equals("reduce"))
                            parameters = "60,40,1";
                        else if (newType.Equals("scale"))
                            parameters = "1,1,1";
                        else if (newType.Equals("pow"))
                            parameters = "1,1,1";
                        // paraFirst and paraLast are the first '(' and ')' after the pass start,
                        // so whatever was inside them is replaced while the ')' and the conditions
                        // are kept: "[reduce:(60,40,1)(...)" switched to Scale becomes
                        // "[Scale:(1,1,1)(...)".
                        whatToSend = whatToSend.Substring(0, indx + paraFirst) + "(" + parameters + whatToSend.Substring(indx + paraLast);
                        Orig.SetFullFormula(whatToSend);
                        // Clears the panel and redraws only this pass at its current grid size.
                        starting.Controls.Clear();
                        drawFormula(passNum, maxSize);
                    }
                    return;
                };
            // if there's a function, add in the UI elements for that function
            if (funcName.ToLower().Equals("reduce") || funcName.ToLower().Equals("scale") || funcName.ToLower().Equals("pow"))
            {
                int extraOffSet = 0;
                BorderlessButton functionRed = new BorderlessButton();
                functionRed.BackColor = Color.Red;
                functionRed.Width = functionRed.Height / 3;
                functionRed.Text = "";
                functionRed.Parent = starting;
                functionRed.Left = 0;
                functionRed.Top = Top;
                functionRed.hideBorder = true;
                functionRed.AutoSize = false;
                functionRed.FlatStyle = FlatStyle.Popup;
                functionRed.Enabled = false;
                extraOffSet += functionRed.Width;

                TextBox reductionPass1 = new TextBox();
                reductionPass1.Name = starting.Name + "_extraInput_R";
                reductionPass1.Text = extraInfo[0];
                reductionPass1.Parent = starting;
                reductionPass1.Left = extraOffSet;
                reductionPass1.Top = Top;
                reductionPass1.Width = functionRed.Height;
                toolTip1.SetToolTip(reductionPass1, "Set red channel function parameters");
                // Typing replaces the first parameter of this pass. The span between the pass's
                // first '(' and ')' is split as in drawFormula; a list with fewer than three
                // fields throws on the index and the catch drops the edit.
                reductionPass1.TextChanged += (s, ex) =>
                    {
                        int passNum = int.Parse(((Control)s).Parent.Name.Split('_')[1]);
                        string fullFormula = Orig.GetFullFormula();

                        string[] passes = fullFormula.Split(']');
                        int whereToStart = 0;
                        for (int i = 0; i < passNum; i++)
                            whereToStart += passes[i].Length + 1;
                        whereToStart += fullFormula.Substring(whereToStart).IndexOf("(") + 1;
                        int howFarToGo = fullFormula.Substring(whereToStart).IndexOf(")");
                        string toChange = fullFormula.Substring(whereToStart, howFarToGo);
                        try
                        {
                            // The limit of 3, as in drawFormula, keeps the commas inside trailing
                            // kernel entries in the last part. Its '{' tail is cut off and
                            // re-appended after the rebuilt parameters.
                            string[] newArr = toChange.Split(new char[] { ',' }, 3);
                            string lastPart = newArr[newArr.Length - 1];
                            string toSpliceOn = "";
                            if (lastPart.Contains('{'))
                            {
                                newArr[newArr.Length - 1] = lastPart.Substring(0, lastPart.IndexOf('{'));
                                toSpliceOn = lastPart.Substring(lastPart.IndexOf('{'));
                            }


                            // "60,40,1" with "75" typed gives "75,40,1"; a kernel tail such as
                            // "{0,0,2}" is appended unchanged.
                            toChange = ((Control)s).Text + "," + newArr[1] + "," + newArr[2] + toSpliceOn;
                            Orig.SetFullFormula(fullFormula.Substring(0, whereToStart) + toChange + fullFormula.Substring(whereToStart + howFarToGo));
                        }
                        catch
                        {
                            //do nothing
                        }
                    };
                extraOffSet += reductionPass1.Width;

                BorderlessButton functionGreen = new BorderlessButton();
                functionGreen.BackColor = Color.Green;
                functionGreen.Width = functionGreen.Height / 3;
                functionGreen.Text = "";
                functionGreen.Parent = starting;
                functionGreen.Left = extraOffSet;
                functionGreen.Top = Top;
                functionGreen.hideBorder = true;
                functionGreen.AutoSize = false;
                functionGreen.FlatStyle = FlatStyle.Popup;
                functionGreen.Enabled = false;
                extraOffSet += functionGreen.Width;
                TextBox reductionPass2 = new TextBox();
                reductionPass2.Name = starting.Name + "_extraInput_G";
                reductionPass2.Text = extraInfo[1];
                reductionPass2.Parent = starting;
                reductionPass2.Left = extraOffSet;
                reductionPass2.Top = Top;
                reductionPass2.Width = functionGreen.Height;
                toolTip1.SetToolTip(reductionPass2, "Set green channel function parameters");
                // Same splice as the red box, replacing the second parameter.
                reductionPass2.TextChanged += (s,ex) =>
                    {
                        int passNum = int.Parse(((Control)s).Parent.Name.Split('_')[1]);
                        string fullFormula = Orig.GetFullFormula();

                        string[] passes = fullFormula.Split(']');
                        int whereToStart = 0;
                        for (int i = 0; i < passNum; i++)
                            whereToStart += passes[i].Length + 1;
                        whereToStart += fullFormula.Substring(whereToStart).IndexOf("(") + 1;
                        int howFarToGo = fullFormula.Substring(whereToStart).IndexOf(")");
                        string toChange = fullFormula.Substring(whereToStart, howFarToGo);
                        try
                        {
                            string[] newArr = toChange.Split(new char[] { ',' }, 3);
                            string lastPart = newArr[newArr.Length - 1];
                            string toSpliceOn = "";
                            if (lastPart.Contains('{'))
                            {
                                newArr[newArr.Length - 1] = lastPart.Substring(0, lastPart.IndexOf('{'));
                                toSpliceOn = lastPart.Substring(lastPart.IndexOf('{'));
                            }


                            toChange = newArr[0] + "," + ((Control)s).Text + "," + newArr[2] + toSpliceOn;
                            Orig.SetFullFormula(fullFormula.Substring(0, whereToStart) + toChange + fullFormula.Substring(whereToStart + howFarToGo));
                        }
                        catch
                        {
                            //do nothing
                        }
                    };
                extraOffSet += reductionPass2.Width;

                BorderlessButton functionBlue = new BorderlessButton();
                functionBlue.BackColor = Color.Blue;
                functionBlue.Width = functionBlue.Height / 3;
                functionBlue.Text = "";
                functionBlue.Parent = starting;
                functionBlue.Left = extraOffSet;
                functionBlue.Top = Top;
                functionBlue.hideBorder = true;
                functionBlue.AutoSize = false;
                functionBlue.FlatStyle = FlatStyle.Popup;
                functionBlue.Enabled = false;
                extraOffSet += functionBlue.Width ;

                TextBox reductionPass3 = new TextBox();
                reductionPass3.Name = starting.Name + "_extraInput_B";
                reductionPass3.Text = extraInfo[2];
                reductionPass3.Parent = starting;
                reductionPass3.Left = extraOffSet;
                reductionPass3.Top = Top;
                reductionPass3.Width = functionBlue.Height;
                toolTip1.SetToolTip(reductionPass3, "Set blue channel function parameters");
                // Same splice, replacing the third parameter; any '{' tail is kept after it.
                reductionPass3.TextChanged += (s,ex) =>
                    {
                        int passNum = int.Parse(((Control)s).Parent.Name.Split('_')[1]);
                        string fullFormula = Orig.GetFullFormula();

                        string[] passes = fullFormula.Split(']');
                        int whereToStart = 0;
                        for (int i = 0; i < passNum; i++)
                            whereToStart += passes[i].Length + 1;
                        whereToStart += fullFormula.Substring(whereToStart).IndexOf("(") + 1;
                        int howFarToGo = fullFormula.Substring(whereToStart).IndexOf(")");
                        string toChange = fullFormula.Substring(whereToStart, howFarToGo);
                        try
                        {
                            string[] newArr = toChange.Split(new char[] { ',' }, 3);
                            string lastPart = newArr[newArr.Length - 1];
                            string toSpliceOn = "";
                            if (lastPart.Contains('{'))
                            {
                                newArr[newArr.Length - 1] = lastPart.Substring(0, lastPart.IndexOf('{'));
                                toSpliceOn = lastPart.Substring(lastPart.IndexOf('{'));
                            }

                            toChange = newArr[0] + "," + newArr[1] + "," + ((Control)s).Text + toSpliceOn;
                            Orig.SetFullFormula(fullFormula.Substring(0, whereToStart) + toChange + fullFormula.Substring(whereToStart + howFarToGo));
                        }
                        catch
                        {
                            //do nothing
                        }
                    };
                extraOffSet += reductionPass3.Width;
                // The row height is the taller of the box and the swatch.
                Top += Math.Max(reductionPass3.Height,functionBlue.Height);
            }

            // what stage to draw from
            ComboBox stageCmbo = new ComboBox();
            // Lists "Original" and one "PassN" for each earlier pass, so a pass can only take its
            // input from passes before it.
            stageCmbo.Name = starting.Name+"_input1Cmbo";
            stageCmbo.Items.Add("Original");
            int PassNum = int.Parse((starting.Name.Split('_')[1]));
            for (int t = 0; t < PassNum; t++)
            {
                stageCmbo.Items.Add("Pass" + t);
            }
            // Pass 0 has no earlier pass, so a number in its input field shows "Invalid", which is
            // not one of the items.
            if(PassNum != 0 && inpBuff.Count != 0 && inpBuff[0].Length != 0)
                stageCmbo.Text = "Pass" + inpBuff[0];
            else if(inpBuff.Count != 0 && inpBuff[0].Length != 0)
                stageCmbo.Text = "Invalid";
            else
                stageCmbo.Text = "Original";
            stageCmbo.DropDownStyle = ComboBoxStyle.DropDownList;
            starting.Controls.Add(stageCmbo);
            stageCmbo.Parent = starting;
            stageCmbo.Left = 0;
            stageCmbo.Top = Top;
            Top += stageCmbo.Height;
            toolTip1.SetToolTip(stageCmbo, "Choose an earlier pass as input");
            // Choosing an input rewrites the first field of the input block. With "{1,2|+}",
            // choosing Pass0 gives "{0,2|+}"; with no block, Pass0 inserts "{0}" after the colon;
            // Original on "{1}" leaves "{}", which removes the block.
            stageCmbo.SelectedIndexChanged += (s, ex) =>
                {
                    int passNum = int.Parse(((Control)s).Parent.Name.Split('_')[1]);
                    string fullFormula = Orig.GetFullFormula();

                    string[] passes = fullFormula.Split(']');
                    int whereToStart = 0;
                    for (int i = 0; i < passNum; i++)
                        whereToStart += passes[i].Length + 1;
                    // whereToStart is just after this pass's ':', where an input block would
                    // begin.
                    whereToStart += fullFormula.Substring(whereToStart).IndexOf(":") + 1;
                    string old_conds = fullFormula.Substring(whereToStart).Trim();
                    bool hasInputBlock = old_conds.StartsWith("{");
                    string whatToSend = ((ComboBox)s).SelectedItem.ToString().ToLower();
                    if (whatToSend.StartsWith("pass"))
                        whatToSend = whatToSend.Substring(4);
                    else if (whatToSend.StartsWith("original"))
                        whatToSend = "";
                    string newConds = "{" + whatToSend;
                    // One past the first '}' after the colon; used as the block length only when a
                    // block exists.
                    int howFarToGo = fullFormula.Substring(whereToStart).IndexOf('}')+1;
                    if (hasInputBlock)
                    {
                        string[] toChange = fullFormula.Substring(whereToStart,howFarToGo).Split(',');
                        for(int t =1; t < toChange.Length;t++)
                            newConds = newConds + "," + toChange[t];
                    }
                    else
                        howFarToGo = 0;
                    if (!newConds.EndsWith("}"))
                        newConds += "}";
                    if (newConds.Equals("{}"))
                        newConds = "";
                    Orig.SetFullFormula(fullFormula.Substring(0, whereToStart) + newConds + fullFormula.Substring(whereToStart + howFarToGo));
                };
            // If the text matched no item the selection is still -1; setting index 0 raises the
            // handler above, which writes Original into the formula.
            if (stageCmbo.SelectedIndex == -1)
                stageCmbo.SelectedIndex = 0;

            // create the size of the convolvable matrix
            bool fixedSizeConvolvable = false;
            // Builds a chosenWidth x chosenWidth grid of cells named "Pass_N_neighbour_x_y";
            // splitting such a name on '_' gives the pass at index 1 and the grid position at 3
            // and 4.
            for (int xx = 0; xx < chosenWidth[k]; xx++)
            {
                for (int yy = 0; yy < chosenWidth[k]; yy++)
                {
                    // why did i have to do this?
                    BorderlessButton cell = new BorderlessButton();
                    ClearButtonColor = cell.BackColor;
                    cell.Name = starting.Name + "_neighbour_" + xx + "_" + yy;
                    cell.Text = "";
                    starting.Controls.Add(cell);
                    cell.Parent = starting;
                    if (xx == 0 && yy == 0)
                    {
                        // The first cell measures the default button height. Grids wider than 7
                        // shrink their cells so the grid stays within the width of 7 full cells:
                        // with a height of 24 and width 9, btSize becomes 18.
                        btSize = origBtnSize = cell.Height;
                        if (chosenWidth[k] > 7)
                        {
                            btSize = (int)(7.0 * btSize / chosenWidth[k]);
                            fixedSizeConvolvable = true;
                        }
                        funcCmbo.Width = chosenWidth[k] * btSize;
                        stageCmbo.Width = chosenWidth[k] * btSize;
                    }
                    cell.hideBorder = true;
                    // Shrunken grids use flat grey cells and small grids the selection image; the
                    // centre cell, at chosenWidth / 2 in both directions, gets its own image.
                    if (fixedSizeConvolvable)
                        cell.BackColor = Color.LightGray;
                    else
                    {
                        cell.BackgroundImage = global::Blurate.Properties.Resources.selection;
                        cell.BackgroundImageLayout = ImageLayout.Zoom;
                    }
                    if (xx == chosenWidth[k] / 2 && yy == chosenWidth[k] / 2)
                    {
                        if (fixedSizeConvolvable)
                            cell.BackgroundImage = global::Blurate.Properties.Resources.navigate_cross;
                        else
                            cell.BackgroundImage = global::Blurate.Properties.Resources.selection_delete;
                        cell.BackgroundImageLayout = ImageLayout.Zoom;
                    }
                    cell.Width = btSize;
                    cell.Height = btSize;
                    cell.Left = xx * btSize;
                    cell.Top = yy * btSize + Top;
                    cell.AutoSize = false;
                    cell.FlatStyle = FlatStyle.Popup;
                    // Ctrl+A in a grid restores the old selection's colours and selects every cell
                    // of this pass, saving each cell's colour first.
                    cell.KeyUp += (s, ex) =>
                    {
                        if (ex.Control && ex.KeyCode == Keys.A) // ctrl + a
                        {
                            foreach (KeyValuePair<Control, Color> c in selectedControls)
                                c.Key.BackColor = c.Value;
                            selectedControls.Clear();
                            foreach (Control c in ((Control)s).Parent.Controls)
                                if (c.Name.Contains("_neighbour_"))
                                {
                                    selectedControls.Add(c, c.BackColor);
                                    c.BackColor = Color.Yellow;
                                }
                        }
                    };

                    // Right-click selects the cell if it is not already selected, then opens the
                    // weight popup prefilled with the weight shared by the whole selection, or
                    // blank when weights differ. Weights are read from this pass's grid at the
                    // position in each selected cell's name.
                    cell.MouseUp += (s, ex) =>
                    {
                        if (ex.Button == MouseButtons.Right)
                        {
                            if (!selectedControls.ContainsKey((Control)s))
                                btnClicked((Control)s);
                            bool sameWeight = true;
                            bool first = true;
                            double current_val = 0;
                            foreach (KeyValuePair<Control, Color> c in selectedControls)
                            {
                                string[] nameParts = c.Key.Name.Split('_');
                                if (first)
                                {
                                    current_val = convolvVals[PassNum][int.Parse(nameParts[3]), int.Parse(nameParts[4])];
                                    first = false;
                                }
                                else
                                    if (convolvVals[PassNum][int.Parse(nameParts[3]), int.Parse(nameParts[4])] != current_val)
                                    {
                                        sameWeight = false;
                                        break;
                                    }
                            }
                            if (sameWeight)
                                PixelWeightInputTextbox.Text = current_val.ToString();
                            else
                                PixelWeightInputTextbox.Text = "";
                            // The popup's left edge is the pass splitter's x plus the cell's x
                            // plus the click's x, and its bottom edge sits at the click's height
                            // within the form, so it opens just above the pointer. Focusing it
                            // lets PixelWeight_Leave hide it once focus moves away.
                            PixelWeight.Location = new Point(((Control)s).Parent.Parent.Location.X + ((Control)s).Location.X + ex.X,
                            panel1.Location.Y + ((Control)s).Location.Y + ex.Y - PixelWeight.Size.Height);
                            PixelWeight.Show();
                            PixelWeight.Focus();
                        }
                    };

                    // A left click selects or toggles the cell through btnClicked.
                    cell.Click += (s, ex) =>
                    {
                        btnClicked((Control)s);
                    };

                    double val = convolvVals[PassNum][xx, yy];
                    // Shows the offset from the centre: in a width-5 grid, cell (0,4) reads
                    // "W(-2,2)=...".
                    toolTip1.SetToolTip(cell, "W(" + (xx - chosenWidth[k] / 2) + "," + (yy - chosenWidth[k] / 2) + ")=" + val);

                    // Positive weights shade towards blue and negative ones towards red, by their
                    // share of maxVal: a weight equal to maxVal gives shade 0, full colour, and a
                    // weight of 1 with maxVal 4 gives 150. Zero weights keep the default look.
                    // maxVal is at least the absolute value of each weight drawn, so shade stays
                    // between 0 and 200 and the division never sees 0.
                    if (val > 0)
                    {
                        int shade = 200 - (int)(val / maxVal * 200);
                        cell.BackColor = Color.FromArgb(shade, shade, 255);
                    }
                    else if (val < 0)
                    {
                        val = -val;
                        int shade = 200 - (int)(val / maxVal * 200);
                        cell.BackColor = Color.FromArgb(255, shade, shade);
                    }
                }
            }
            // add in the chosen color instead
            if (funcCmbo.Text.Equals("Color"))
            {
                // Color passes get a palette button beside the operation combo, showing the fixed
                // colour from the parameters.
                BorderlessButton colorPicker = new BorderlessButton();
                colorPicker.hideBorder = true;
                colorPicker.BackgroundImage = global::Blurate.Properties.Resources.painters_palette_brush1;
                colorPicker.BackgroundImageLayout = ImageLayout.Zoom;
                colorPicker.Name = starting.Name + "_ColorSetBox";
                colorPicker.Text = "";
                starting.Controls.Add(colorPicker);
                colorPicker.Parent = starting;
                colorPicker.Width = origBtnSize;
                colorPicker.Height = origBtnSize;
                colorPicker.Left = funcCmbo.Width;
                colorPicker.Top = funcCmbo.Top;
                colorPicker.AutoSize = false;
                colorPicker.FlatStyle = FlatStyle.Flat;
                toolTip1.SetToolTip(colorPicker, "Choose fixed color to set");
                // After the limited split the third part still holds "0,255", so it is cut at the
                // comma before all three parts are parsed as red, green and blue.
                if (extraInfo[2].Contains(','))
                    extraInfo[2] = extraInfo[2].Substring(0, extraInfo[2].IndexOf(','));
                int[] colorSet = Array.ConvertAll(extraInfo, s => int.Parse(s));
                colorPicker.BackColor = Color.FromArgb(colorSet[0], colorSet[1], colorSet[2]);
                // Picking a colour replaces everything inside this pass's first parentheses with
                // "R,G,B,255", so alpha is written as 255.
                colorPicker.MouseClick += (s, ex) =>
                    {
                        ColorDialog newDlg = new ColorDialog();
                        newDlg.Color = ((Control)s).BackColor;
                        if (newDlg.ShowDialog() == DialogResult.OK)
                        {
                            ((Control)s).BackColor = newDlg.Color;
                            //update form box
                            int passNum = int.Parse(((Control)s).Name.Split('_')[1]);
                            string fullFormula = Orig.GetFullFormula();

                            string[] passes = fullFormula.Split(']');
                            int whereToStart = 0;
                            for (int i = 0; i < passNum; i++)
                                whereToStart += passes[i].Length + 1;
                            // IndexOf within the pass piece gives the '(' position relative to the
                            // pass start.
                            whereToStart += passes[passNum].IndexOf('(') + 1;
                            string field = fullFormula.Substring(whereToStart);
                            int howFarToGo = field.IndexOf(')');

                            Orig.SetFullFormula(fullFormula.Substring(0, whereToStart) + newDlg.Color.R + "," + newDlg.Color.G + "," + newDlg.Color.B + ",255" + fullFormula.Substring(whereToStart + howFarToGo));
                        }
                    };
            }

            // create the "choose bigger convolvable matrix" button
            BorderlessButton changeBigConvolve = new BorderlessButton();
            // The name carries the current grid offset; expandPass reads it and redraws the pass
            // one step larger.
            changeBigConvolve.Name = "expandButton_" + maxSize;
            changeBigConvolve.Text = "";
            changeBigConvolve.BackgroundImage = global::Blurate.Properties.Resources.nav_down_right2;
            changeBigConvolve.BackgroundImageLayout = ImageLayout.Zoom;
            changeBigConvolve.Parent = starting;
            changeBigConvolve.Width = 3 * origBtnSize / 4;
            changeBigConvolve.Height = 3 * origBtnSize / 4;
            // Sits just past the grid's bottom-right corner.
            changeBigConvolve.Left = chosenWidth[k] * btSize;
            changeBigConvolve.Top = (chosenWidth[k] * btSize) + Top;
            changeBigConvolve.AutoSize = false;
            changeBigConvolve.FlatStyle = FlatStyle.Flat;
            changeBigConvolve.ForeColor = Color.AliceBlue;
            toolTip1.SetToolTip(changeBigConvolve, "Expand neighboring pixels");
            changeBigConvolve.Click += (s, ex) =>
            {
                expandPass((Control)s);
            };
            // Moves below the grid, leaving one unscaled button height for the expand button.
            Top = (chosenWidth[k] * btSize) + origBtnSize + Top;
            // Merge source: "Original" or an earlier pass, stored before the '|' in the input
            // block's second field.
            ComboBox MergeCmbo = new System.Windows.Forms.ComboBox();
            MergeCmbo.Name = starting.Name + "_MergeCmbo";
            MergeCmbo.Items.Add("Original");
            for (int t = 0; t < PassNum; t++)
            {
                MergeCmbo.Items.Add("Pass" + t);
            }
            // In pass 2, "{1,0|+}" shows Pass0 and an empty source shows Original; pass 0 with a
            // source shows "Invalid".
            if (PassNum != 0 && inpBuff.Count >= 2 && inpBuff[1].Length != 0)
            {
                if(inpBuff[1].Split('|')[0].Trim().Length != 0)
                    MergeCmbo.Text = "Pass" + inpBuff[1].Split('|')[0].Trim();
                else
                    MergeCmbo.Text = "Original";
            }
            else if (inpBuff.Count >= 2 && inpBuff[1].Length != 0)
                MergeCmbo.Text = "Invalid";
            else
                MergeCmbo.Text = "Original";
            MergeCmbo.DropDownStyle = ComboBoxStyle.DropDownList;
            starting.Controls.Add(MergeCmbo);
            MergeCmbo.Parent = starting;
            MergeCmbo.Left = 0;
            MergeCmbo.Top = Top;
            MergeCmbo.Width = stageCmbo.Width;
            toolTip1.SetToolTip(MergeCmbo, "Choose prior pass to merge output with");
            // Rewrites the source before the '|' of the second field, keeping the operator. Only
            // fields 0 and 1 are rebuilt, and any later field adds just a comma. With no input
            // block nothing is written, since the merge-operator combo is what creates the block.
            MergeCmbo.SelectedIndexChanged += (s, ex) =>
                {
                    int passNum = int.Parse(((Control)s).Parent.Name.Split('_')[1]);
                    string fullFormula = Orig.GetFullFormula();

                    string[] passes = fullFormula.Split(']');
                    int whereToStart = 0;
                    for (int i = 0; i < passNum; i++)
                        whereToStart += passes[i].Length + 1;
                    whereToStart += fullFormula.Substring(whereToStart).IndexOf(":") + 1;
                    string old_conds = fullFormula.Substring(whereToStart).Trim();
                    bool hasInputBlock = old_conds.StartsWith("{");
                    string whatToSend = ((ComboBox)s).SelectedItem.ToString().ToLower();
                    if (whatToSend.StartsWith("pass"))
                        whatToSend = whatToSend.Substring(4);
                    else if (whatToSend.StartsWith("original"))
                        whatToSend = "";
                    string newConds = "";
                    int howFarToGo = fullFormula.Substring(whereToStart).IndexOf('}') + 1;
                    if (hasInputBlock)
                    {
                        string[] toChange = fullFormula.Substring(whereToStart, howFarToGo).Split(',');
                        for (int t = 0; t < toChange.Length; t++)
                            if (t != 1)
                                newConds = newConds + (t == 0 ? (toChange[t] ?? "") : ",");
                            else
                            {
                                // "0|+" with Pass1 chosen becomes ",1|+".
                                string thisState = toChange[t];
                                newConds = newConds + "," + whatToSend + thisState.Substring(thisState.IndexOf('|'));
                            }
                    }
                    else
                    {
                        newConds += "{}";
                        howFarToGo = 0;
                    }
                    if (newConds.Equals("{}"))
                        newConds = "";
                    Orig.SetFullFormula(fullFormula.Substring(0, whereToStart) + newConds + fullFormula.Substring(whereToStart + howFarToGo));
                };
            if(MergeCmbo.SelectedIndex == -1)
                MergeCmbo.SelectedIndex = 0;
            System.Windows.Forms.ComboBox mergfuncCmbo = new System.Windows.Forms.ComboBox();
            mergfuncCmbo.Name = starting.Name + "_mergfuncCmbo";
            mergfuncCmbo.Items.AddRange(MergeFuncList);
            // The operator is the text after '|'; an empty operator disables the source combo,
            // since there is nothing to merge with.
            mergfuncCmbo.Text = (inpBuff.Count >= 2 && inpBuff[1].Length != 0 && inpBuff[1].Contains('|') ? inpBuff[1].Split('|')[1].Trim() : "");
            if (mergfuncCmbo.Text.Length == 0)
                MergeCmbo.Enabled = false;
            mergfuncCmbo.DropDownStyle = ComboBoxStyle.DropDownList;
            starting.Controls.Add(mergfuncCmbo);
            mergfuncCmbo.Parent = starting;
            mergfuncCmbo.Left = MergeCmbo.Width;
            mergfuncCmbo.Width = (int)(origBtnSize * 1.7);
            mergfuncCmbo.Top = Top;
            toolTip1.SetToolTip(mergfuncCmbo, "Choose how to merge with prior pass output");
            // Rewrites the operator and enables the source combo only for a non-empty operator.
            mergfuncCmbo.SelectedIndexChanged += (s, ex) =>
            {
                MergeCmbo.Enabled = (!(mergfuncCmbo.Text.Length == 0));
                int passNum = int.Parse(((Control)s).Parent.Name.Split('_')[1]);
                string fullFormula = Orig.GetFullFormula();

                string[] passes = fullFormula.Split(']');
                int whereToStart = 0;
                for (int i = 0; i < passNum; i++)
                    whereToStart += passes[i].Length + 1;
                whereToStart += fullFormula.Substring(whereToStart).IndexOf(":") + 1;
                string old_conds = fullFormula.Substring(whereToStart).Trim();
                bool hasInputBlock = old_conds.StartsWith("{");
                string whatToSend = ((ComboBox)s).SelectedItem.ToString();
                string newConds = "";
                int howFarToGo = fullFormula.Substring(whereToStart).IndexOf('}') + 1;
                // "Pass1" becomes "1" and "Original" becomes an empty source.
                string whichOriginalPass = (MergeCmbo.Text == "Original" ? "" : MergeCmbo.Text.Substring(4));
                // With a block, field 1 becomes "source|operator", or is dropped when the operator
                // is empty: "{1,0|+}" with "-" becomes "{1,0|-}", and with the empty entry becomes
                // "{1}".
                if (hasInputBlock)
                {
                    string[] toChange = fullFormula.Substring(whereToStart, howFarToGo).Split(',');
                    for (int t = 0; t < toChange.Length; t++)
                        if (t != 1)
                            newConds = newConds + (t == 0 ? (toChange[t] ?? "") : ",");
                        else
                        {
                            if (whatToSend.Trim().Length != 0)
                            {
                                string thisState = toChange[t];
                                newConds = newConds + "," + thisState.Substring(0, thisState.IndexOf('|') + 1) + whatToSend;
                            }
                        }
                    if (!newConds.Trim().EndsWith("}"))
                        newConds += "}";
                    else if(toChange.Length == 1) // we just closed a condition being nultiple while adding a color, so repair the area.
                    {
                        // A block with a single field such as "{2}" had no field 1 to replace, so
                        // ",source|operator" is inserted before its '}': choosing "+" with
                        // Original gives "{2,|+}".
                        newConds = newConds.Substring(0, newConds.Length - 1) + "," + whichOriginalPass + "|" + whatToSend + "}";
                    }
                }
                else
                {
                    // Without a block one is created: Original with "*" inserts "{,|*}" after the
                    // colon.
                    if (whatToSend.Trim().Length != 0)
                    {
                        newConds = newConds + "{," + whichOriginalPass + "|" + whatToSend + "}";
                        
                    }
                    else
                        newConds += "{}";
                    howFarToGo = 0;
                }
                // An empty block, or one with no input, source or operator, is left out of the
                // formula.
                if (newConds.Equals("{}") || newConds.Equals("{,|}"))
                    newConds = "";
                Orig.SetFullFormula(fullFormula.Substring(0, whereToStart) + newConds + fullFormula.Substring(whereToStart + howFarToGo));
            };
            // Row for the merge controls, then a third of a row as spacing.
            Top += MergeCmbo.Height;

            Top += MergeCmbo.Height/3;

            // The text after the parameters is split at each '(' into condition bodies such as
            // "Orig_AbsDiffThrsh:{240,203,187,255}-{80, 80, 80, 10})"; each body's controls are
            // named with its index i in this split.
            string[] allConditions = conditions.Split(new char[]{'('},StringSplitOptions.RemoveEmptyEntries);
            for(int i =0; i < allConditions.Length;i++)
            {
                string currCond = allConditions[i].Trim();
                // A piece that is only ")" holds no condition and gets no controls.
                if(!currCond.Equals(")"))
                {
                    // Source of the comparison: the prefix before '_' maps Src, Dest and Orig to
                    // the three items.
                    ComboBox SrcCmbo = new System.Windows.Forms.ComboBox();
                    SrcCmbo.Name = starting.Name + "_CondSrc_" + i;
                    SrcCmbo.Items.AddRange(new string[] { "Source", "Dest.", "Origin"});
                    if (currCond.Split('_')[0].Equals("Src"))
                        SrcCmbo.Text = "Source";
                    else if (currCond.Split('_')[0].Equals("Dest"))
                        SrcCmbo.Text = "Dest.";
                    else if (currCond.Split('_')[0].Equals("Orig"))
                        SrcCmbo.Text = "Origin";
                    SrcCmbo.DropDownStyle = ComboBoxStyle.DropDownList;
                    starting.Controls.Add(SrcCmbo);
                    SrcCmbo.Parent = starting;
                    SrcCmbo.Left = 0;
                    SrcCmbo.Top = Top;
                    SrcCmbo.Width = stageCmbo.Width;
                    toolTip1.SetToolTip(SrcCmbo, "Choose what to have condition on");
                    // Replaces the prefix of condition i, keeping the function after '_': choosing
                    // Source turns "Orig_AbsDiffThrsh" into "Src_AbsDiffThrsh".
                    SrcCmbo.SelectedIndexChanged += (s, ex) =>
                    {
                        int passNum = int.Parse(((Control)s).Name.Split('_')[1]);
                        string fullFormula = Orig.GetFullFormula();

                        string[] passes = fullFormula.Split(']');
                        int whereToStart = 0;
                        for (int j = 0; j < passNum; j++)
                            whereToStart += passes[j].Length + 1;
                        int condNum = int.Parse(((Control)s).Name.Split('_')[3]);
                        // Pieces of the pass split on '(': piece 0 holds the type and input block,
                        // piece 1 the parameters, and pieces from 2 on the conditions, so skipping
                        // condNum + 2 pieces, each plus its '(', lands at the start of condition
                        // condNum. This relies on no '(' appearing in the type, input block or
                        // parameters.
                        string[] passParts = passes[passNum].Split('(');
                        for (int j =0; j < condNum + 2; j++)
                            whereToStart += passParts[j].Length + 1;
                        string nowField = fullFormula.Substring(whereToStart);
                        int howFarToGo = nowField.IndexOf(":");
                        string toChange = nowField.Substring(0, howFarToGo);
                        string toPut = "";
                        if(((ComboBox)s).SelectedItem.ToString().Equals("Source"))
                            toPut = "Src_" + toChange.Split('_')[1];
                        else if(((ComboBox)s).SelectedItem.ToString().Equals("Dest."))
                            toPut = "Dest_" + toChange.Split('_')[1];
                        else if (((ComboBox)s).SelectedItem.ToString().Equals("Origin"))
                            toPut = "Orig_" + toChange.Split('_')[1];

                        Orig.SetFullFormula(fullFormula.Substring(0, whereToStart) + toPut + fullFormula.Substring(whereToStart + howFarToGo));
                    };

                    // Removes condition i, but only after a Yes answer.
                    BorderlessButton conditionRemover = new BorderlessButton();
                    conditionRemover.Name = starting.Name + "_RemCond_" + i;
                    conditionRemover.BackgroundImage = global::Blurate.Properties.Resources.erase;
                    conditionRemover.BackgroundImageLayout = ImageLayout.Zoom;
                    conditionRemover.hideBorder = true;
                    conditionRemover.Parent = starting;
                    conditionRemover.Width = origBtnSize;
                    conditionRemover.Height = origBtnSize;
                    conditionRemover.Left = SrcCmbo.Width;
                    conditionRemover.Top = Top;
                    conditionRemover.AutoSize = false;
                    conditionRemover.FlatStyle = FlatStyle.Flat;
                    toolTip1.SetToolTip(conditionRemover, "Remove Condition");
                    starting.Controls.Add(conditionRemover);
                    conditionRemover.Click += (s, ex) =>
                    {
                        DialogResult res = MessageBox.Show("Are you sure you want to remove this condition?","Remove Condition?",MessageBoxButtons.YesNoCancel);
                        if (res != DialogResult.Yes)
                            return;

                        int passNum = int.Parse(((Control)s).Name.Split('_')[1]);
                        string fullFormula = Orig.GetFullFormula();

                        string[] passes = fullFormula.Split(']');
                        int whereToStart = 0;
                        for (int j = 0; j < passNum; j++)
                            whereToStart += passes[j].Length + 1;
                        int condNum = int.Parse(((Control)s).Name.Split('_')[3]);
                        string[] passParts = passes[passNum].Split('(');
                        for (int j = 0; j < condNum + 2; j++)
                            whereToStart += passParts[j].Length + 1;
                        string nowField = fullFormula.Substring(whereToStart);
                        int howFarToGo = nowField.IndexOf(")") + 1;
                        
                        // Cuts from the condition's '(' through the first ')' after it, then
                        // rebuilds every panel, because the remaining conditions' indices, and so
                        // their control names, shift.
                        Orig.SetFullFormula(fullFormula.Substring(0, whereToStart-1) + fullFormula.Substring(whereToStart + howFarToGo));
                        foreach (Control c in Enumerable.OfType<Control>(panel1.Controls).ToList())
                            c.Dispose();
                        panel1.Controls.Clear();
                        toolTip1.RemoveAll();
                        drawFormula(-1, -1);
                    };
                    Top += SrcCmbo.Height;

                    // Drops the "Src_", "Dest_" or "Orig_" prefix so currCond starts with the
                    // function name.
                    currCond = currCond.Substring(currCond.IndexOf('_') + 1);
                    ComboBox condFuncCmbo = new System.Windows.Forms.ComboBox();
                    condFuncCmbo.Name = starting.Name + "_CondFunc_" + i;
                    condFuncCmbo.Items.AddRange(new string[] { "AbsDiffThrsh", "PrcntDiffThrsh"});
                    if (currCond.Split(':')[0].Equals("AbsDiffThrsh"))
                        condFuncCmbo.Text = "AbsDiffThrsh";
                    else if (currCond.Split(':')[0].Equals("PrcntDiffThrsh"))
                        condFuncCmbo.Text = "PrcntDiffThrsh";
                    condFuncCmbo.DropDownStyle = ComboBoxStyle.DropDownList;
                    starting.Controls.Add(condFuncCmbo);
                    condFuncCmbo.Parent = starting;
                    condFuncCmbo.Left = origBtnSize;
                    condFuncCmbo.Top = Top;
                    condFuncCmbo.Width = stageCmbo.Width;
                    toolTip1.SetToolTip(condFuncCmbo, "Choose type of condition");
                    // Replaces the function name after '_', keeping the source prefix.
                    condFuncCmbo.SelectedIndexChanged += (s, ex) =>
                    {
                        int passNum = int.Parse(((Control)s).Name.Split('_')[1]);
                        string fullFormula = Orig.GetFullFormula();

                        string[] passes = fullFormula.Split(']');
                        int whereToStart = 0;
                        for (int j = 0; j < passNum; j++)
                            whereToStart += passes[j].Length + 1;
                        int condNum = int.Parse(((Control)s).Name.Split('_')[3]);
                        string[] passParts = passes[passNum].Split('(');
                        for (int j = 0; j < condNum + 2; j++)
                            whereToStart += passParts[j].Length + 1;
                        string nowField = fullFormula.Substring(whereToStart);
                        int howFarToGo = nowField.IndexOf(":");
                        string toChange = nowField.Substring(0, howFarToGo);
                        string toPut = "";
                        if (((ComboBox)s).SelectedItem.ToString().Equals("AbsDiffThrsh"))
                            toPut = toChange.Split('_')[0] + "_AbsDiffThrsh";
                        else if (((ComboBox)s).SelectedItem.ToString().Equals("PrcntDiffThrsh"))
                            toPut = toChange.Split('_')[0] + "_PrcntDiffThrsh";

                        Orig.SetFullFormula(fullFormula.Substring(0, whereToStart) + toPut + fullFormula.Substring(whereToStart + howFarToGo));
                    };
                    Top += condFuncCmbo.Height;
                    // Both threshold functions hold a comparison target in their first braces and
                    // the threshold in the second; other names skip the target controls.
                    if (currCond.Substring(0, currCond.IndexOf(':')).Equals("AbsDiffThrsh") ||
                        currCond.Substring(0, currCond.IndexOf(':')).Equals("PrcntDiffThrsh"))
                    {
                        currCond = currCond.Substring(currCond.IndexOf(':') + 1).Trim();
                        ComboBox funcColorCmbo = new System.Windows.Forms.ComboBox();
                        funcColorCmbo.Name = starting.Name + "_CondCompTo_" + i;
                        funcColorCmbo.Items.AddRange(new string[] { "FixedColor", "Origin"});
                        funcColorCmbo.DropDownStyle = ComboBoxStyle.DropDownList;

                        starting.Controls.Add(funcColorCmbo);
                        funcColorCmbo.Parent = starting;
                        funcColorCmbo.Left = origBtnSize;
                        funcColorCmbo.Top = Top;
                        funcColorCmbo.Width = stageCmbo.Width - origBtnSize;
                        toolTip1.SetToolTip(funcColorCmbo, "Choose what to compare against");
                        // currCond now starts inside the first braces; a comma there means a fixed
                        // colour, while empty braces mean comparison to Origin and hide the
                        // picker.
                        currCond = currCond.Substring(currCond.IndexOf('{') + 1);
                        string fixedColor = currCond.Substring(0, currCond.IndexOf('}'));

                        BorderlessButton diffColorPicker = new BorderlessButton();
                        diffColorPicker.hideBorder = true;
                        diffColorPicker.BackgroundImage = global::Blurate.Properties.Resources.painters_palette_brush1;
                        diffColorPicker.BackgroundImageLayout = ImageLayout.Zoom;
                        diffColorPicker.Name = starting.Name + "_CondColorBox_" + i;
                        diffColorPicker.Text = "";
                        starting.Controls.Add(diffColorPicker);
                        diffColorPicker.Parent = starting;
                        diffColorPicker.Width = origBtnSize;
                        diffColorPicker.Height = origBtnSize;
                        diffColorPicker.Left = stageCmbo.Width;
                        diffColorPicker.Top = Top;
                        diffColorPicker.AutoSize = false;
                        diffColorPicker.FlatStyle = FlatStyle.Flat;
                        toolTip1.SetToolTip(diffColorPicker, "Choose fixed color to compare to");
                        // Picking a colour writes "R,G,B,255" into the first braces of this
                        // condition.
                        diffColorPicker.MouseClick += (s, ex) =>
                            {
                                ColorDialog newDlg = new ColorDialog();
                                newDlg.Color = ((Control)s).BackColor;
                                if (newDlg.ShowDialog() == DialogResult.OK)
                                {
                                    ((Control)s).BackColor = newDlg.Color;
                                    
                                    //update form box
                                    int passNum = int.Parse(((Control)s).Name.Split('_')[1]);
                                    string fullFormula = Orig.GetFullFormula();

                                    string[] passes = fullFormula.Split(']');
                                    int whereToStart = 0;
                                    for (int j = 0; j < passNum; j++)
                                        whereToStart += passes[j].Length + 1;
                                    int condNum = int.Parse(((Control)s).Name.Split('_')[3]);
                                    string[] passParts = passes[passNum].Split('(');
                                    for (int j = 0; j < condNum + 2; j++)
                                        whereToStart += passParts[j].Length + 1;
                                    // Moves from the condition's start to just after its first
                                    // '{'; howFarToGo then reaches that block's '}'.
                                    whereToStart += passParts[condNum + 2].IndexOf('{') + 1;
                                    string field = fullFormula.Substring(whereToStart);
                                    int howFarToGo = field.IndexOf("}");
                                    Orig.SetFullFormula(fullFormula.Substring(0, whereToStart) + newDlg.Color.R + "," + newDlg.Color.G + "," + newDlg.Color.B + ",255" + fullFormula.Substring(whereToStart + howFarToGo));
                                }
                            };
                        
                        // This row uses the function combo's height.
                        Top += condFuncCmbo.Height;
                        if (fixedColor.Contains(','))
                        {
                            funcColorCmbo.Text = "FixedColor";
                            // Only the first three fields are used; the alpha field is ignored for
                            // display.
                            int[] compareColor = Array.ConvertAll(fixedColor.Split(','), s => int.Parse(s));
                            diffColorPicker.BackColor = Color.FromArgb(compareColor[0], compareColor[1], compareColor[2]);
                        }
                        else
                        {
                            funcColorCmbo.Text = "Origin";
                            // The hidden picker stays black, so switching to FixedColor before
                            // picking writes "0,0,0,255".
                            diffColorPicker.BackColor = Color.FromArgb(0, 0, 0);
                            diffColorPicker.Visible = false;
                        }
                        // Attached after the initial Text is set, so building the panel does not
                        // rewrite the formula. FixedColor writes the picker's current colour into
                        // the first braces and shows the picker; Origin empties them to "{}" and
                        // hides it.
                        funcColorCmbo.SelectedIndexChanged += (s, ex) =>
                        {
                            int passNum = int.Parse(((Control)s).Name.Split('_')[1]);
                            string fullFormula = Orig.GetFullFormula();

                            string[] passes = fullFormula.Split(']');
                            int whereToStart = 0;
                            for (int j = 0; j < passNum; j++)
                                whereToStart += passes[j].Length + 1;
                            int condNum = int.Parse(((Control)s).Name.Split('_')[3]);
                            string[] passParts = passes[passNum].Split('(');
                            for (int j = 0; j < condNum + 2; j++)
                                whereToStart += passParts[j].Length + 1;
                            whereToStart += passParts[condNum + 2].IndexOf('{') + 1;
                            string field = fullFormula.Substring(whereToStart);
                            int howFarToGo = field.IndexOf("}");
                            if (((ComboBox)s).SelectedItem.ToString().Equals("FixedColor"))
                            {
                                // Finds the picker by name among the panel's direct children.
                                Button colPick = (Button)((ComboBox)s).Parent.Controls.Find(starting.Name + "_CondColorBox_" + condNum, false)[0];
                                Orig.SetFullFormula(fullFormula.Substring(0, whereToStart) + colPick.BackColor.R + "," + colPick.BackColor.G + "," + colPick.BackColor.B + ",255" + fullFormula.Substring(whereToStart + howFarToGo));
                                colPick.Visible = true;
                            }
                            else
                            {
                                Orig.SetFullFormula(fullFormula.Substring(0, whereToStart) + fullFormula.Substring(whereToStart + howFarToGo));
                                ((Control)s).Parent.Controls.Find(starting.Name + "_CondColorBox_" + condNum, false)[0].Visible = false;
                            }
                        };
                    }
                    // Threshold slider. For a threshold function currCond already starts inside
                    // the first braces, so the next '{' opens the second block; for other
                    // functions it is the first block. Only the first number is read: "{80, 80,
                    // 80, 10}" gives 80.
                    TrackBar thresh = new TrackBar();
                    thresh.Name = starting.Name + "_thresh_" + i;
                    starting.Controls.Add(thresh);
                    thresh.Parent = starting;
                    thresh.Left = origBtnSize;
                    thresh.Top = Top;
                    thresh.Width = stageCmbo.Width;
                    currCond = currCond.Substring(currCond.IndexOf('{') + 1);
                    currCond = currCond.Substring(0, currCond.IndexOf('}'));
                    currCond = currCond.Split(',')[0];
                    // The range ends at 256; values above 256 are clamped to 255, while 256 itself
                    // is kept.
                    thresh.Maximum = 256;
                    int tmp = int.Parse(currCond);
                    if (tmp > 256)
                        tmp = 255;
                    // The value is set before ValueChanged is attached, so building does not write
                    // the formula.
                    thresh.Value = tmp;
                    toolTip1.SetToolTip(thresh, tmp.ToString());
                    thresh.Scroll += (s, ex) => { toolTip1.SetToolTip((TrackBar)s, ((TrackBar)s).Value.ToString()); };
                    // Writes the slider value into all four fields of the condition's second
                    // braces: value 90 turns "{80, 80, 80, 10}" into "{90,90,90,90}".
                    thresh.ValueChanged += (s, ex) =>
                    {
                        int passNum = int.Parse(((Control)s).Name.Split('_')[1]);
                        string fullFormula = Orig.GetFullFormula();

                        string[] passes = fullFormula.Split(']');
                        int whereToStart = 0;
                        for (int j = 0; j < passNum; j++)
                            whereToStart += passes[j].Length + 1;
                        int condNum = int.Parse(((Control)s).Name.Split('_')[3]);
                        string[] passParts = passes[passNum].Split('(');
                        for (int j = 0; j < condNum + 2; j++)
                            whereToStart += passParts[j].Length + 1;
                        whereToStart += passParts[condNum + 2].IndexOf('{') + 1;
                        // whereToStart is first placed after the condition's first '{', then moved
                        // to the next '{', the second block's opening brace.
                        whereToStart = fullFormula.IndexOf('{', whereToStart);
                        string field = fullFormula.Substring(whereToStart);
                        field = field.Substring(field.IndexOf('{'));
                        int howFarToGo = field.IndexOf("}");
                        Orig.SetFullFormula(fullFormula.Substring(0, whereToStart) + "{" + ((TrackBar)s).Value
                                + "," + ((TrackBar)s).Value + "," + ((TrackBar)s).Value + "," + ((TrackBar)s).Value + fullFormula.Substring(whereToStart + howFarToGo));
                    };
                    Top += thresh.Height;
                }
            }
            // Inserts a default absolute-difference condition against a fixed colour just before
            // the pass's closing ']', then rebuilds every panel so its controls appear.
            BorderlessButton addCondition = new BorderlessButton();
            addCondition.hideBorder = true;
            addCondition.Name = starting.Name + "_addCond";
            addCondition.BackgroundImage = global::Blurate.Properties.Resources.plus2;
            addCondition.BackgroundImageLayout = ImageLayout.Zoom;
            addCondition.Parent = starting;
            addCondition.Width = origBtnSize;
            addCondition.Height = origBtnSize;
            addCondition.Left = 0;
            addCondition.Top = Top;
            addCondition.AutoSize = false;
            addCondition.FlatStyle = FlatStyle.Flat;
            toolTip1.SetToolTip(addCondition, "Add Condition");
            starting.Controls.Add(addCondition);
            Top += addCondition.Height;
            addCondition.Click += (s, ex) => 
            {
                int passNum = int.Parse(((Control)s).Name.Split('_')[1]);
                string fullFormula = Orig.GetFullFormula();

                string[] passes = fullFormula.Split(']');
                int whereToStart = 0;
                for (int i = 0; i < passNum; i++)
                    whereToStart += passes[i].Length + 1;
                string nowField = fullFormula.Substring(whereToStart);
                whereToStart += nowField.IndexOf("]");
                Orig.SetFullFormula(fullFormula.Substring(0, whereToStart) + "(Orig_AbsDiffThrsh:{240,203,187,255}-{80, 80, 80, 10})" + fullFormula.Substring(whereToStart));
                foreach (Control c in Enumerable.OfType<Control>(panel1.Controls).ToList())
                    c.Dispose();
                panel1.Controls.Clear();
                toolTip1.RemoveAll();
                drawFormula(-1, -1);
            };
            // Leaves four combo heights of padding below the pass.
            Top += 4 * MergeCmbo.Height;
            return Top;
        }

        /// <summary>
        /// Called with the expand button, whose name holds the current offset; the pass is cleared
        /// and redrawn with offset + 1, growing the grid by one cell on each side, e.g. from 5x5 to
        /// 7x7.
        /// </summary>
        private void expandPass(Control s)
        {
            Control main = s.Parent;
            // Widens the splitter for the two extra columns ahead of the redraw; drawFormula then
            // sets the final width.
            main.Parent.Width += btSize + btSize;
            main.Controls.Clear();
            int oldPass = int.Parse(main.Name.Split('_')[1]);
            int newSize = int.Parse(s.Name.Split('_')[1]) + 1;
            drawFormula(oldPass, newSize);
        }
        /// <summary>
        /// Selection click on a grid cell. Ctrl alone toggles the cell, since ModifierKeys must
        /// equal Control exactly. A plain click restores each selected cell's colour and selects
        /// only this one, except that clicking the sole selected cell deselects it. With nothing
        /// selected, the cell is simply selected.
        /// </summary>
        private void btnClicked(Control s)
        {
            if (selectedControls.Count != 0)
            {
                if (ModifierKeys == Keys.Control)
                {
                    if (selectedControls.ContainsKey(s))
                    {
                        s.BackColor = selectedControls[s];
                        selectedControls.Remove(s);
                        return;
                    }
                    else
                    {
                        selectedControls.Add(s, s.BackColor);
                        s.BackColor = Color.Yellow;
                        return;
                    }
                }
                // clean is false only when this cell is the single current selection.
                bool clean = !(selectedControls.Count == 1 && selectedControls.ContainsKey(s));
                foreach (KeyValuePair<Control, Color> c in selectedControls)
                {
                    c.Key.BackColor = c.Value;
                }
                selectedControls.Clear();
                if (clean)
                {
                    selectedControls.Add(s, s.BackColor);
                    s.BackColor = Color.Yellow;
                }
            }
            else
            {
                selectedControls.Add(s, s.BackColor);
                s.BackColor = Color.Yellow;
            }
        }

        

        /// <summary>
        /// Hides the weight popup once focus leaves it.
        /// </summary>
        private void PixelWeight_Leave(object sender, EventArgs e)
        {
            PixelWeight.Hide();
        }

        /// <summary>
        /// Enter applies the typed weight to each selected cell, and Escape hides the popup. The
        /// text is either a number or an expression in x and y, evaluated per cell with x and y set
        /// to the cell's offsets from the centre.
        /// </summary>
        private void PixelWeightInputTextbox_KeyUp(object sender, KeyEventArgs e)
        {
            if (!PixelWeightInputTextbox.Visible)
                return;
            double cont;
            bool useFunct = false;
            if (e.KeyCode == Keys.Return)
            {
                if (!double.TryParse(PixelWeightInputTextbox.Text, out cont))
                {
                    try
                    {
                        // Trial run with x and y set to 1; if the text is neither a number nor an
                        // expression the evaluator accepts, the key press is ignored and the popup
                        // stays open.
                        string toValue = System.Text.RegularExpressions.Regex.Replace(PixelWeightInputTextbox.Text.ToLower(), @"\b[xy]\b", "1");
                        cont = expressionEvaluator.Execute(toValue);
                        useFunct = true;
                    }
                    catch
                    {
                        return;
                    }
                }
                int passNum = 0;
                // Starts from the entered value's size and rises to the largest stored weight; used
                // for shading.
                int max = (int)Math.Abs(cont);
                foreach (KeyValuePair<Control, Color> c in selectedControls)
                {
                    string[] nameParts = c.Key.Name.Split('_');
                    bool need2Update = false;
                    // The pass comes from each cell's own name, so a selection spanning passes
                    // updates each of them.
                    passNum = int.Parse(nameParts[1]);
                    // Copies the pass's entries back into its grid first. The comparison is
                    // signed, so a negative stored weight never raises max.
                    for (int j = 0; j < convolvLis[passNum].Count; j++)
                    {
                        convolvVals[passNum][(chosenWidth[passNum]-1)/2 + convolvLis[passNum][j][0], (chosenWidth[passNum]-1)/2 + convolvLis[passNum][j][1]] = convolvLis[passNum][j][2];
                        if (max < convolvLis[passNum][j][2])
                            max = convolvLis[passNum][j][2];
                    }
                    int x = int.Parse(nameParts[3]);
                    int y = int.Parse(nameParts[4]);
                    // Grid position to offset: in a width-5 grid, position (0,4) is offset (-2,2).
                    int newX = x - ((chosenWidth[passNum] - 1) / 2);
                    int newY = y - ((chosenWidth[passNum] - 1) / 2);
                    double toPut = (int)cont;
                    // Weights are integers: a number is truncated, and an expression is evaluated per
                    // cell and truncated. "x*x+y*y" at offset (-2,2) gives 8.
                    if (useFunct)
                        toPut =
                        (int)expressionEvaluator.Execute(System.Text.RegularExpressions.Regex.Replace(PixelWeightInputTextbox.Text.ToLower(), @"\b[xy]\b", m => m.Value == "x" ? newX.ToString() : newY.ToString()));

                    // An entry already at this offset gets the new weight in the list, and
                    // need2Update marks that its old text must be cut from the formula.
                    for (int j = 0; j < convolvLis[passNum].Count; j++)
                    {
                        if (convolvLis[passNum][j][0] == newX && convolvLis[passNum][j][1] == newY)
                        {
                            if (convolvLis[passNum][j][2] == 0)
                                System.Windows.Forms.MessageBox.Show("Crap!");
                            convolvLis[passNum][j][2] = (int)toPut;
                            need2Update = true;
                        }
                    }
                    if (!need2Update)
                    {
                        // A new offset with weight 0 is not added, since a missing entry already
                        // means 0.
                        if (toPut != 0) // only add if the value is needed for the other updates.
                            convolvLis[passNum].Add(new int[] { newX, newY, (int)toPut });
                    }
                    else
                    {
                        // Cuts the old "{x,y,w}" text: finds the pass, its colon, the next '(' and
                        // then "{x,y,", and removes through the following '}'.
                        string formu = Orig.GetFullFormula(); 
                        string[] passes = formu.Split(']');
                        int pos = 0;
                        for (int i = 0; i < passNum; i++)
                            pos += passes[i].Length + 1;
                        pos += formu.Substring(pos).IndexOf(":") + 1;
                        pos += formu.Substring(pos).IndexOf("(") + 1;
                        pos += formu.Substring(pos).IndexOf("{" + newX + "," + newY + ",");
                        int toRemoveSize = formu.Substring(pos).IndexOf("}") + 1;
                        Orig.SetFullFormula(Orig.GetFullFormula().Remove(pos, toRemoveSize));
                    }
                    convolvVals[passNum][x, y] = toPut;
                    // A non-zero weight is written as "{x,y,w}" just before the first ')' after
                    // the parameters' '(', so an updated entry moves to the end of the list;
                    // offset (-2,2) with 8 inserts "{-2,2,8}".
                    if (toPut != 0)
                    {
                        string formu = Orig.GetFullFormula();
                        string[] passes = formu.Split(']');
                        int pos = 0;
                        for (int i = 0; i < passNum; i++)
                            pos += passes[i].Length + 1;
                        pos += formu.Substring(pos).IndexOf(":") + 1;
                        pos += formu.Substring(pos).IndexOf("(") + 1;
                        pos += formu.Substring(pos).IndexOf(')');
                        Orig.SetFullFormula(Orig.GetFullFormula().Insert(pos, "{" + newX + "," + newY + "," + toPut + "}"));

                        // max is at least |toPut| here, so shade lies between 0 and 200: weight 8
                        // with max 8 gives 0, and weight -2 with max 8 gives 150 in red.
                        double col = Math.Abs(toPut);
                        if (col > Math.Abs(max))
                            max = (int)col;
                        int shade = 200 - (int)(col / max * 200);
                        Color newColor = Color.FromArgb(shade, shade, 255);
                        if (toPut < 0)
                            newColor = Color.FromArgb(255, shade, shade);
                        c.Key.BackColor = newColor;
                    }
                    else
                    {
                        // Weight 0 clears the colour and removes the entry from the list; its
                        // formula text was already cut above.
                        c.Key.BackColor = ClearButtonColor;
                        if (need2Update)
                        {
                            for (int j = 0; j < convolvLis[passNum].Count; j++)
                            {
                                if (convolvLis[passNum][j][0] == newX && convolvLis[passNum][j][1] == newY)
                                {
                                    convolvLis[passNum].RemoveAt(j);
                                    need2Update = true;
                                }
                            }
                        }
                        
                    }
                }
                // The selection is cleared without restoring saved colours, so the new shading
                // stays.
                selectedControls.Clear();
                PixelWeight.Hide();
            }
            // Escape hides the popup without applying anything.
            if (e.KeyCode == Keys.Escape)
                PixelWeight.Hide();
            return;
        }

        private void PixelWeightInputTextbox_TextChanged(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Set while the "New..." branch edits the item list, so the selection changes that causes
        /// are ignored.
        /// </summary>
        private bool changeInProgress = false;
        /// <summary>
        /// Picking a kernel asks Orig to load it and rebuilds all panels, showing a message on any
        /// exception; picking "New..." adds a unique "MyFilterN" kernel and selects it.
        /// </summary>
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (changeInProgress)
                return;
            lastValidFilterIndex = comboBox1.SelectedIndex;
            if(!comboBox1.SelectedItem.ToString().Equals("New..."))
            {
                try
                {
                    Orig.SetKernelName(comboBox1.SelectedItem.ToString());
                    List<Control> oldControls = Enumerable.OfType<Control>(panel1.Controls).ToList();
                    panel1.Controls.Clear();
                    toolTip1.RemoveAll();
                    // Only the "Split_" children are disposed.
                    foreach (Control c in oldControls)
                        if (c.Name.StartsWith("Split_"))
                        {
                            panel1.Controls.Remove(c);
                            c.Dispose();
                        }
                    drawFormula(-1, -1);
                }
                catch
                {
                    MessageBox.Show("Error Setting Filter!");
                }
            }
            else
            {
                try
                {
                    changeInProgress = true;
                    // Picks the lowest N from 1 for which "MyFilterN" is not yet in the list.
                    string newKernName = "MyFilter";
                    int numAppend = 1;
                    while (comboBox1.Items.Contains(newKernName + numAppend))
                        numAppend++;
                    newKernName += numAppend;
                    // Add returns the new item's index; the item before it, count - 1, is
                    // "New...", which is removed so the new name takes its place, and "New..." is
                    // added back at the end. [A, B, New...] becomes [A, B, MyFilter1, New...] with
                    // index 2 selected.
                    int count = comboBox1.Items.Add(newKernName);
                    comboBox1.Items.RemoveAt(count - 1);
                    Orig.AddKernelName(newKernName);
                    comboBox1.Items.Add("New...");
                    changeInProgress = false;
                    // The flag is cleared first, so this selection loads the new kernel through
                    // the normal branch.
                    comboBox1.SelectedIndex = count - 1;
                }
                catch
                {
                    changeInProgress = false;
                }
            }
        }

        /// <summary>
        /// Save asks for confirmation with No as default. The combo text can be edited, so the item
        /// at the last selected index is renamed to it and the kernel is saved under that text.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            DialogResult res = MessageBox.Show("Are you sure you want to save changes to this effect?", "Save Changes?", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (res == DialogResult.Yes)
            {
                comboBox1.Items[lastValidFilterIndex] = comboBox1.Text;
                Orig.SaveKernel(comboBox1.Text);
            }
        }

        /// <summary>
        /// Closes the weight popup and moves focus off its box; called by the mouse-down handlers
        /// of the form, panel1 and the pass panels, and dummyesc is also the form's CancelButton.
        /// </summary>
        private void dummyesc_Click(object sender, EventArgs e)
        {
            if (PixelWeight.Visible)
            {
                PixelWeight.Hide();
                dummyesc.Focus();
            }
        }

        private void KernelDesigner_KeyUp(object sender, KeyEventArgs e)
        {
            MessageBox.Show(e.KeyValue.ToString());
        }

        private void dummybutton_Click(object sender, EventArgs e)
        {

        }

        private void KernelDesigner_MouseDown(object sender, MouseEventArgs e)
        {
            dummyesc_Click(null, null);
        }

        private void panel1_MouseDown(object sender, MouseEventArgs e)
        {
            dummyesc_Click(null, null);
        }

        /// <summary>
        /// Stores the right-clicked pass with its ']' so Paste can insert it as is; empty pieces
        /// are dropped when splitting, so indices count only non-empty passes.
        /// </summary>
        private void copyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string formu = Orig.GetFullFormula();
            string[] passes = formu.Split(new char[] { ']' }, StringSplitOptions.RemoveEmptyEntries);
            lastCopiedKern = passes[currentContextKern] + "]";
        }

        /// <summary>
        /// Rebuilds the formula piece by piece, inserting the copied pass right after the
        /// right-clicked one: copying pass 0 of "[a][b]" and pasting on pass 1 gives "[a][b][a]".
        /// </summary>
        private void pasteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string toFormula = "";
            string formu = Orig.GetFullFormula();
            string[] passes = formu.Split(new char[] { ']' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < passes.Length; i++)
            {
                toFormula = toFormula + passes[i] + "]";
                if (i == currentContextKern)
                    toFormula += lastCopiedKern;
            }
            // Old controls are disposed, then everything is drawn again from the new formula.
            foreach (Control c in Enumerable.OfType<Control>(panel1.Controls).ToList())
                c.Dispose();
            panel1.Controls.Clear();
            toolTip1.RemoveAll();
            Orig.SetFullFormula(toFormula);
            drawFormula(-1, -1);
        }

        /// <summary>
        /// Refuses to remove the only pass, asks for Yes, then rebuilds the formula without the
        /// right-clicked pass and redraws.
        /// </summary>
        private void deleteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string toFormula = "";
            string formu = Orig.GetFullFormula();
            string[] passes = formu.Split(new char[] { ']' }, StringSplitOptions.RemoveEmptyEntries);
            if (passes.Length == 1)
            {
                MessageBox.Show("Need at least one valid pass");
                return;
            }
            DialogResult res = MessageBox.Show("Are you sure you want to delete Pass " + currentContextKern + "?","Delete?",MessageBoxButtons.YesNoCancel);
            if (res == DialogResult.Yes)
            {
                for (int i = 0; i < passes.Length; i++)
                {
                    if (i != currentContextKern)
                        toFormula = toFormula + passes[i] + "]";
                }
                foreach (Control c in Enumerable.OfType<Control>(panel1.Controls).ToList())
                    c.Dispose();
                panel1.Controls.Clear();
                toolTip1.RemoveAll();
                Orig.SetFullFormula(toFormula);
                drawFormula(-1, -1);
            }
        }

        /// <summary>
        /// Inserts "[convolv:({0,0,1})]", a kernel with a single weight 1 at the centre, after the
        /// right-clicked pass and redraws.
        /// </summary>
        private void newToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string toFormula = "";
            string formu = Orig.GetFullFormula();
            string[] passes = formu.Split(new char[] { ']' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < passes.Length; i++)
            {
                toFormula = toFormula + passes[i] + "]";
                if (i == currentContextKern)
                    toFormula += "[convolv:({0,0,1})]";
            }
            foreach (Control c in Enumerable.OfType<Control>(panel1.Controls).ToList())
                c.Dispose();
            panel1.Controls.Clear();
            toolTip1.RemoveAll();
            Orig.SetFullFormula(toFormula);
            drawFormula(-1, -1);
        }

        private void comboBox1_KeyUp(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Writes the kernel to a chosen .blrtfltr file, first renaming the selected item to the
        /// combo text, as Save does.
        /// </summary>
        private void button3_Click(object sender, EventArgs e)
        {
            SaveFileDialog sv = new SaveFileDialog();
            sv.Filter = "Blurate Filter Files (*.blrtfltr)|*.blrtfltr";
            sv.Title = "Select export file location and name";
            sv.FileName = comboBox1.Text + ".blrtfltr";
            if (sv.ShowDialog() == DialogResult.OK)
            {
                comboBox1.Items[lastValidFilterIndex] = comboBox1.Text;
                Orig.ExportKernel(comboBox1.Text, sv.FileName);
            }
        }
    }
}
