/*
 * Builds a Windows Forms property page that edits device settings in one of three modes (preview,
 * print or capture), laying out every control in code and moving values between those controls and
 * an attached Settings object. Initialize sets the culture, mode and slider ranges.
 * AddVideoConfigID and AddAudioConfigID fill the format lists, which must hold an entry before
 * settings are read if a stored format is to be selected. OnLoad places the controls for the
 * current mode. SetObject attaches the Settings object, subscribes to its notifications and reads
 * the stored values into the controls, and Apply writes them back through WriteSettings. Each mode
 * uses its own key names and layer number, and ReceiveMessage re-reads the values when the
 * settings change, except while the page itself is writing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using System.Resources;
using System.Globalization;
using System.Runtime.InteropServices;
using Sony.RaldaVo.ExternalVideoDevice;
using Sony.RaldaVo;

namespace Sony.RaldaVo.Decklink
{
    /// <summary>
    /// Stored in settings as its integer position, since WriteSettings casts ConfigID to int and
    /// the readers cast back. Reordering or inserting members therefore changes which format a
    /// saved number means. Display text comes from a resource string keyed by each member's name.
    /// </summary>
    public enum SDIVideoConfigID
    {
        DV_5994i,
        SD_5994i,
        SD_5000i,
        HD_720_6000p,
        HD_720_5994p,
        HD_720_5000p,
        HD_720_3000p,
        HD_720_2997p,
        HD_720_2500p,
        HD_720_2400p,
        HD_720_2397p,
        HD_1080_6000i,
        HD_1080_5994i,
        HD_1080_5000i,
        HD_1080_3000p,
        HD_1080_2997p,
        HD_1080_2500p,
        HD_1080_2400p,
        HD_1080_2397p,
        Last
    };

    /// <summary>
    /// Stored and labeled like the video IDs: saved as the integer position, and shown through the
    /// resource string keyed by the member name, so renaming a member changes which string LRZ
    /// finds.
    /// </summary>
    public enum SDIAudioConfigID
    {
        Hz4800_16_2,
        Hz4800_16_4,
        Hz4800_16_6,
        Hz4800_16_8,
        Hz4800_16_10,
        Hz4800_16_12,
        Last
    };

    /// <summary>
    /// Saved as an int under CaptureTimecodeSource, so VITC, HANC and RS422 are stored as 0, 1 and
    /// 2.
    /// </summary>
    public enum TimecodeSource
    {
        VITC, HANC, RS422
    };

    /// <summary>
    /// Interface through which the host passes the page its culture, mode and supported formats.
    /// Because it derives from IUnknown, callers reach its methods by vtable slot, so their order
    /// here must match the layout the caller expects.
    /// </summary>
    [ComImport]
    [Guid("5AB7FB5D-A4E7-4a33-B888-1FA66D92FC64")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDecklinkPropertyPage
    {
        void Initialize([In] int lcid, [In] DeviceMode mode);
        void AddVideoConfigID([In] SDIVideoConfigID id);
        void AddAudioConfigID([In] SDIAudioConfigID id);
    }

    /// <summary>
    /// Also implements IMessageRecipient so the attached Settings object can report changes through
    /// ReceiveMessage.
    /// </summary>
    public class PropertyPage : ManagedPropertyPage, IDecklinkPropertyPage, IMessageRecipient
    {
        /// <summary>
        /// Resolves strings from the named resource set embedded in the executing assembly, and is
        /// shared by all instances.
        /// </summary>
        private static ResourceManager RC = new ResourceManager("DecklinkVideoProperties", Assembly.GetExecutingAssembly());
        /// <summary>
        /// Static, so Initialize on any page changes the culture used by every page's later
        /// lookups.
        /// </summary>
        protected static CultureInfo theCultureInfo = CultureInfo.CurrentUICulture;
        /// <summary>
        /// Width in pixels of each slider's value label; PlaceSliderControls reserves this width
        /// plus 16 pixels at the right edge of the row.
        /// </summary>
        private static int SliderValueDisplayWidth = 32;

        /// <summary>
        /// Returns the string for a resource key in theCultureInfo, or the key itself when
        /// GetString yields null; for example, a missing entry for "lblVideo" shows the text
        /// lblVideo.
        /// </summary>
        public static string LRZ(string rezName)
        {
            string s = RC.GetString(rezName, theCultureInfo);
            if (null == s)
            {
                return rezName;
            }
            return s;
        }

        /// <summary>
        /// Holds -1 cast to DeviceMode until Initialize sets the real mode. OnLoad, ReadSettings
        /// and WriteSettings branch on this field and do nothing for a value that matches none of
        /// Preview, Print and Capture.
        /// </summary>
        private DeviceMode DeviceMode = (DeviceMode)(-1);
        /// <summary>
        /// Null until SetObject receives a Settings object, and null again if SetObject gets
        /// anything else; while it is null, Apply throws and ReceiveMessage ignores messages.
        /// </summary>
        private Settings mySettings = null;

        /// <summary>
        /// Combo entry pairing a video ID with its text: the combo shows ToString, while the ID is
        /// what WriteSettings stores and UpdateVideoFormatSelection matches.
        /// </summary>
        private class VideoFormatItem
        {
            public readonly SDIVideoConfigID ConfigID;
            public readonly string Display;

            public VideoFormatItem(SDIVideoConfigID id)
            {
                ConfigID = id;
                // Resolved once, here, so the text follows theCultureInfo as it is when the item
                // is built, not any later Initialize call.
                Display = VideoConfigIDToString(id);
            }

            public override string ToString()
            {
                return Display;
            }
        }
        private class AudioFormatItem
        {
            public readonly SDIAudioConfigID ConfigID;
            public readonly string Display;

            public AudioFormatItem(SDIAudioConfigID id)
            {
                ConfigID = id;
                Display = AudioConfigIDToString(id);
            }

            public override string ToString()
            {
                return Display;
            }
        }
        private class TimecodeSourceItem
        {
            public readonly TimecodeSource Source;
            public readonly string Display;

            public TimecodeSourceItem(TimecodeSource source)
            {
                Source = source;
                Display = TimecodeSourceToString(source);
            }

            public override string ToString()
            {
                return Display;
            }
        }

        /// <summary>
        /// Filled only by AddVideoConfigID; used by the preview and capture layouts.
        /// </summary>
        private ComboBox myVideoFormatCombo = new ComboBox();
        private ComboBox myAudioFormatCombo = new ComboBox();
        /// <summary>
        /// Only the lock button's Checked state is written, as PreviewFormatLock; on read, the
        /// unlock button is set to its inverse.
        /// </summary>
        private RadioButton myPreviewFormatUnlockButton = new RadioButton();
        private RadioButton myPreviewFormatLockButton = new RadioButton();
        /// <summary>
        /// Each slider is a triple: a caption label, a track bar and a value label (the Box), which
        /// the Scroll handlers keep equal to the bar's value.
        /// </summary>
        private Label myBiasLabel = new Label();
        private Label myBiasBox = new Label();
        private TrackBar myBiasBar = new TrackBar();
        private Label myRecLabel = new Label();
        private Label myRecBox = new Label();
        private TrackBar myRecBar = new TrackBar();
        private Label myOffLabel = new Label();
        private Label myOffBox = new Label();
        private TrackBar myOffBar = new TrackBar();
        private Label myTolLabel = new Label();
        private Label myTolBox = new Label();
        private TrackBar myTolBar = new TrackBar();
        /// <summary>
        /// Receives the three timecode sources from Initialize only in capture mode.
        /// </summary>
        private ComboBox myTCSourceCombo = new ComboBox();

        /// <summary>
        /// Held while WriteSettings runs. ReceiveMessage checks Locked so that notifications caused
        /// by the page's own writes don't trigger a re-read into the controls.
        /// </summary>
        protected HandlerLock myIgnoreSettingsMsgs = new HandlerLock();

        public PropertyPage()
        {
            BackColor = Color.White;
        }

        /// <summary>
        /// Sets the culture, the mode and each slider's range. The ranges must exist before
        /// ReadSettings assigns Value, because TrackBar rejects values outside Minimum..Maximum
        /// with ArgumentOutOfRangeException. The offset and tolerance bars hold hundredths, so 400
        /// stands for a stored 4.0 and 100 for 1.0.
        /// </summary>
        public void Initialize(int lcid, DeviceMode mode)
        {
            theCultureInfo = new CultureInfo(lcid);
            DeviceMode = mode;

            // Compute the bias range
            myBiasBar.Minimum = 0;
            myBiasBar.Maximum = 15;

            // The Recorder Engage Delay can range from 0 to 30
            myRecBar.Minimum = 0;
            myRecBar.Maximum = 30;

            // The Timecode Offset can range from 0 to 400
            myOffBar.Minimum = 0;
            myOffBar.Maximum = 400;

            // The Timecode Tolerance can range from 0 to 100
            myTolBar.Minimum = 0;
            myTolBar.Maximum = 100;

            // Add the three time code sources: VITC, HANC and RS-422.
            if (DeviceMode.Capture == mode)
            {
                // A second Initialize call in capture mode appends these three entries again.
                myTCSourceCombo.Items.Add(new TimecodeSourceItem(TimecodeSource.VITC));
                myTCSourceCombo.Items.Add(new TimecodeSourceItem(TimecodeSource.HANC));
                myTCSourceCombo.Items.Add(new TimecodeSourceItem(TimecodeSource.RS422));
            }
        }

        // Add a video format to the list of formats the device supports.
        public void AddVideoConfigID(SDIVideoConfigID id)
        {
            // Entries appear in call order with no duplicate check; if an ID is added twice,
            // UpdateVideoFormatSelection selects the first match. A stored ID that was never added
            // leaves the combo without a selection.
            myVideoFormatCombo.Items.Add(new VideoFormatItem(id));
        }

        // Add an audio format to the list of formats the device supports.
        public void AddAudioConfigID(SDIAudioConfigID id)
        {
            myAudioFormatCombo.Items.Add(new AudioFormatItem(id));
        }

        /// <summary>
        /// Builds the controls for the current mode after the base load. A mode that matches no
        /// branch leaves the page empty.
        /// </summary>
        protected override void OnLoad(EventArgs args)
        {
            base.OnLoad(args);

            if (DeviceMode.Preview == DeviceMode)
            {
                OnLoadPreview();
            }
            else if (DeviceMode.Print == DeviceMode)
            {
                OnLoadPrint();
            }
            else if (DeviceMode.Capture == DeviceMode)
            {
                OnLoadCapture();
            }
        }

        /// <summary>
        /// Preview layout, from top to bottom: a heading, the unlabeled video combo, the unlock and
        /// lock radio buttons indented 12 pixels, then the bias slider. Each helper returns the y
        /// position where the next control starts.
        /// </summary>
        private void OnLoadPreview()
        {
            string previewFormatLabel = LRZ("lblDefaultPreviewFormat");
            string previewBiasLabel = LRZ("lblPreviewBias");
            int top = 0;

            top = AddLabel(0, previewFormatLabel);
            top = LoadVideoFormatCombo(top, null);

            // Add the two radio buttons for preview format lock/unlock.
            top = LoadButton(myPreviewFormatUnlockButton,
                LRZ("btnPreviewFormatUnlock"), 12, top);
            top = LoadButton(myPreviewFormatLockButton,
                LRZ("btnPreviewFormatLock"), 12, top);

            // Add the bias bar. The default range is 0-15.
            int labelSize = MeasureString(previewBiasLabel, myBiasLabel).Width+4;
            top = PlaceSliderControls(top, labelSize, myBiasLabel, myBiasBar, myBiasBox);
            myBiasLabel.Text = previewBiasLabel;
            myBiasBar.LargeChange = 1;
            myBiasBar.SmallChange = 1;
            myBiasBar.TickFrequency = 1;
            // Scroll is raised when the user moves the thumb, not when ReadSettings assigns Value,
            // which is why ReadSettings calls this handler itself.
            myBiasBar.Scroll += new EventHandler(HandlePreviewBiasChanged);
        }

        /// <summary>
        /// Capture layout: a heading, labeled video and audio combos, the timecode source combo,
        /// then the offset and tolerance sliders. Both sliders share one label width so that both
        /// bars start at the same x.
        /// </summary>
        private void OnLoadCapture()
        {
            string captureFormatLabel = LRZ("lblCaptureFormat");
            string toffsetLabel = LRZ("lblTCOffset");
            string ttoleranceLabel = LRZ("lblTCTolerance");
            int top = 0;

            top = AddLabel(0, captureFormatLabel);
            top = LoadVideoFormatCombo(top, LRZ("lblVideo"));
            top = LoadAudioFormatCombo(top, LRZ("lblAudio"));

            top = LoadTimecodeSourceCombo(top, LRZ("lblTimecodeSource"), myTCSourceCombo);

            // Both captions are measured so the wider one sets the shared label column; for
            // example, widths 70 and 85 give 85, so both bars begin at x = 4+85+4 = 93.
            int offsetLabelSize = MeasureString(toffsetLabel, myOffLabel).Width+4;
            int toleranceLabelSize = MeasureString(ttoleranceLabel, myTolLabel).Width+4;

            // Compute the label size
            int labelSize = offsetLabelSize < toleranceLabelSize ?
                 toleranceLabelSize : offsetLabelSize;

            // For capture, add the two slider bars

            top = PlaceSliderControls(top, labelSize, myOffLabel, myOffBar, myOffBox);
            // Placed under the offset row, starting at the top value that the previous call
            // returned.
            top = PlaceSliderControls(top, labelSize, myTolLabel, myTolBar, myTolBox);

            myOffLabel.Text = toffsetLabel;
            myOffBar.LargeChange = 10;
            myOffBar.SmallChange = 1;
            // The value label shows the raw bar position in hundredths, and a large step moves it
            // by 10.
            myOffBar.Scroll += new EventHandler(HandleTimecodeOffsetChanged);

            myTolLabel.Text = ttoleranceLabel;
            myTolBar.LargeChange = 10;
            myTolBar.SmallChange = 1;
            myTolBar.Scroll += new EventHandler(HandleTimecodeToleranceChanged);
        }

        /// <summary>
        /// Print layout: three sliders (record engage delay, timecode offset and tolerance) whose
        /// label column is the widest of the three measured captions plus padding.
        /// </summary>
        private void OnLoadPrint()
        {
            string recDelayLabel = LRZ("lblRecEngageDelay");
            string toffsetLabel = LRZ("lblTCOffset");
            string ttoleranceLabel = LRZ("lblTCTolerance");

            int recDelayLabelSize = MeasureString(recDelayLabel,
                myRecLabel).Width+4;

            int offsetLabelSize = MeasureString(toffsetLabel,
                myOffLabel).Width+4;

            int toleranceLabelSize = MeasureString(ttoleranceLabel,
                myTolLabel).Width+4;

            // Compute the label size
            int labelSize = recDelayLabelSize < offsetLabelSize ?
                offsetLabelSize : recDelayLabelSize;
            // Folds the third width into the running maximum, so labelSize ends as the largest of
            // all three.
            labelSize = labelSize < toleranceLabelSize ?
                 toleranceLabelSize : labelSize;

            // The engage delay bar has a range of 0-30.
            // We're breaking the bar into segments of 5.
            myRecLabel.Text = recDelayLabel;
            myRecBar.LargeChange = 5;
            myRecBar.SmallChange = 1;
            myRecBar.TickFrequency = 5;
            myRecBar.Scroll += new EventHandler(HandleRecEngageDelayChanged);

            myOffLabel.Text = toffsetLabel;
            myOffBar.LargeChange = 10;
            myOffBar.SmallChange = 1;
            myOffBar.Scroll += new EventHandler(HandleTimecodeOffsetChanged);

            myTolLabel.Text = ttoleranceLabel;
            myTolBar.LargeChange = 10;
            myTolBar.SmallChange = 1;
            myTolBar.Scroll += new EventHandler(HandleTimecodeToleranceChanged);

            int top = 0;
            // The rows stack downward from the top of the page; each call returns the top of the
            // next row.
            top = PlaceSliderControls(top, labelSize, myRecLabel, myRecBar, myRecBox);
            top = PlaceSliderControls(top, labelSize, myOffLabel, myOffBar, myOffBox);
            top = PlaceSliderControls(top, labelSize, myTolLabel, myTolBar, myTolBox);
        }
    
        /// <summary>
        /// Adds a full-width heading with a 4-pixel margin on each side and returns its bottom
        /// edge. Because AutoSize is off, the height is the label's default; for example, at top 0
        /// with a height of 23, the label sits at y=4 and the next control starts at 27.
        /// </summary>
        private int AddLabel(int top, string labelText)
        {
            int margin = 4;
            Size clientSize = ClientSize;

            Label label = new Label();
            label.AutoSize = false;
            label.Text = labelText;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Location = new Point(margin, top+margin);
            label.Size = new Size(clientSize.Width - 2*margin, label.Height);
            Controls.Add(label);

            return label.Bottom;
        }

        /// <summary>
        /// The button spans from left to 4 pixels short of the right edge, and the method returns
        /// its bottom plus 4 as the next top. A click marks the page dirty; both buttons share one
        /// parent, so checking one clears the other.
        /// </summary>
        private int LoadButton(RadioButton btn, string text, int left, int top)
        {
            btn.FlatStyle = FlatStyle.System;
            btn.Text = text;
            btn.Location = new Point(left, top);
            btn.Size = new Size(ClientSize.Width - left - 4, btn.Height);
            btn.Click += new EventHandler(HandlePageDirty);
            Controls.Add(btn);
            return btn.Bottom + 4;
        }

        // Initialize a video or audio format combo
        private int InitFormatCombo(int top, string labelText, ComboBox combo)
        {
            // With a label, a 64-pixel caption sits at x=8 and the combo starts at x=76 with width
            // ClientSize.Width-96; without one, the combo starts at x=12 with width
            // ClientSize.Width-32. Either way its right edge is 20 pixels from the page edge (380
            // on a 400-pixel page), and the Right anchor stretches it when the page resizes.
            Size clientSize = ClientSize;
            int labelWidth = 0;
            if (null != labelText)
            {
                labelWidth = 64;
                Label l = new Label();
                l.Text = labelText;
                l.AutoSize = false;
                l.Size = new Size(labelWidth, combo.Height-4);
                l.Location = new Point(8, top+4);
                l.TextAlign = ContentAlignment.MiddleLeft;
                l.Anchor = AnchorStyles.Top|AnchorStyles.Left;
                Controls.Add(l);
            }

            // DropDownList limits the user to listed entries, so SelectedItem is one of the added
            // items or null.
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.Location = new Point(8+labelWidth+4, top+4);
            combo.Size = new Size(clientSize.Width-labelWidth-32, combo.Height);
            combo.Anchor = AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
            // Selection changes made in code, such as those from ReadSettings, also raise this
            // handler; SetObject holds myIgnorePageDirty around its read.
            combo.SelectedValueChanged += new EventHandler(HandlePageDirty);
            Controls.Add(combo);

            return combo.Bottom;
        }

        private int LoadVideoFormatCombo(int top, string labelText)
        {
            return InitFormatCombo(top, labelText, myVideoFormatCombo);
        }

        private int LoadAudioFormatCombo(int top, string labelText)
        {
            return InitFormatCombo(top, labelText, myAudioFormatCombo);
        }

        /// <summary>
        /// Same scheme as InitFormatCombo but with a 140-pixel caption at x=4. The combo starts at
        /// x=148 with width ClientSize.Width-168, or at x=8 with width ClientSize.Width-28 when
        /// unlabeled; either way it ends 20 pixels from the right edge.
        /// </summary>
        private int LoadTimecodeSourceCombo(int top, string labelText, ComboBox combo)
        {
            Size clientSize = ClientSize;
            int labelWidth = 0;
            if (null != labelText)
            {
                labelWidth = 140;
                Label l = new Label();
                l.Text = labelText;
                l.AutoSize = false;
                l.Size = new Size(labelWidth, combo.Height-4);
                l.Location = new Point(4, top+4);
                l.TextAlign = ContentAlignment.MiddleLeft;
                l.Anchor = AnchorStyles.Top|AnchorStyles.Left;
                Controls.Add(l);
            }

            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.Location = new Point(4+labelWidth+4, top+4);
            combo.Size = new Size(clientSize.Width-labelWidth-28, combo.Height);
            combo.Anchor = AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
            combo.SelectedValueChanged += new EventHandler(HandlePageDirty);
            Controls.Add(combo);

            return combo.Bottom;
        }

        // Place the label, track bar and value controls in the
        // location given in 'top', after fitting them into the surrounding area.
        private int PlaceSliderControls(int top, int labelWidth, Label label,
            TrackBar bar, Label box)
        {
            // The row height starts as the label height and is raised to at least 38 (the fixed
            // bar height) and to at least the box height. Each control is then centered vertically
            // in the row below a 4-pixel gap. For example, with label and box 23 high at top 100:
            // the row is 38, the label and box sit at y=111 ((38-23)/2 = 7), the bar at y=104, and
            // the next row starts at 142.
            Size size = ClientSize;
            label.AutoSize = false;
            label.Anchor = AnchorStyles.Top|AnchorStyles.Left;
            label.TextAlign = ContentAlignment.MiddleLeft;
            bar.AutoSize = false;
            bar.TickStyle = TickStyle.None;
            // The bar stretches with the page width while the box stays with the right edge and
            // the caption with the left, so a resize keeps the row aligned.
            bar.Anchor = AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
            box.Anchor = AnchorStyles.Top|AnchorStyles.Right;
            box.TextAlign = ContentAlignment.MiddleCenter;

            int labelHeight = label.Height;
            int boxHeight = box.Height;

            int rowHeight = labelHeight;
            if (rowHeight < 38)
            {
                rowHeight = 38;
            }
            if (rowHeight < boxHeight)
            {
                rowHeight = boxHeight;
            }

            int labelTop = top+4 + (rowHeight-labelHeight)/2;
            int barTop = top+4 + (rowHeight-38)/2;
            int boxTop = top+4 + (rowHeight-boxHeight)/2;
            
            int labelLeft = 4;
            // The value box is pinned SliderValueDisplayWidth+16 pixels from the right. On a
            // 400-pixel page it starts at 352; with a label column of 80, the bar runs from x=88
            // to 344 (width 256), leaving 8 pixels before the box.
            int boxLeft = size.Width - SliderValueDisplayWidth - 16;

            // barLeft = labelRight + 4 ---> labelLeft + labelWidth + 4
            // barWidth = boxLeft - barLeft - 8 ---> boxLeft - barLeft - 8
            int barLeft = labelLeft + labelWidth + 4;
            int barWidth = boxLeft - barLeft - 8;

            label.Location = new Point(labelLeft, labelTop);
            label.Size = new Size(labelWidth, labelHeight);

            box.Location = new Point(boxLeft, boxTop);
            box.Size = new Size(SliderValueDisplayWidth, boxHeight);

            bar.Location = new Point(barLeft, barTop);
            bar.Size = new Size(barWidth, 38);

            Controls.Add(label);
            Controls.Add(bar);
            Controls.Add(box);

            return top+4+rowHeight;
        }

        // Determines the width and height of a string.
        private Size MeasureString(string s, Control c)
        {
            // Measures with the control's own Font in a Graphics created from that control, which
            // is disposed right after. ToSize converts the result to whole pixels, and callers add
            // 4 pixels of padding.
            using (Graphics g = c.CreateGraphics())
            {
                SizeF sizef = g.MeasureString(s, c.Font);
                return sizef.ToSize();
            }
        }

        /// <summary>
        /// Uses the member name as the resource key, so HD_1080_5994i shows the string stored under
        /// "HD_1080_5994i", or the name itself if there is none.
        /// </summary>
        private static string VideoConfigIDToString(SDIVideoConfigID id)
        {
            return LRZ(id.ToString());
        }

        private static string AudioConfigIDToString(SDIAudioConfigID id)
        {
            return LRZ(id.ToString());
        }

        private static string TimecodeSourceToString(TimecodeSource source)
        {
            return LRZ(source.ToString());
        }

        /// <summary>
        /// Reads the stored video ID for the current mode: PreviewVideoFormatID in layer 1 or
        /// CaptureVideoFormatID in layer 4, the same numbers ReadSettings calls previewLayer and
        /// captureLayer. It then selects the first combo entry with that ID. Print mode has no
        /// video combo and returns at once.
        /// </summary>
        private void UpdateVideoFormatSelection()
        {
            int configID;
            if (DeviceMode.Preview == DeviceMode)
            {
                mySettings.GetInt32("PreviewVideoFormatID", 1u, out configID);
            }
            else if (DeviceMode.Capture == DeviceMode)
            {
                mySettings.GetInt32("CaptureVideoFormatID", 4u, out configID);
            }
            else
            {
                return;
            }

            // Search through the video format menu and select the chosen entry.
            foreach (VideoFormatItem vfi in myVideoFormatCombo.Items)
            {
                // The int is cast to the enum without a range check, so an unknown number matches
                // nothing and the previous selection stays.
                if (vfi.ConfigID == (SDIVideoConfigID)configID)
                {
                    myVideoFormatCombo.SelectedItem = vfi;
                    break;
                }
            }
        }

        private void UpdateAudioFormatSelection()
        {
            // Capture only; runs the same search over the audio entries with the
            // CaptureAudioFormatID value.
            if (DeviceMode.Capture != DeviceMode) return;

            int configID;
            mySettings.GetInt32("CaptureAudioFormatID", 4u, out configID);

            // Search through the audio format menu and select the chosen entry.
            foreach (AudioFormatItem afi in myAudioFormatCombo.Items)
            {
                if (afi.ConfigID == (SDIAudioConfigID)configID)
                {
                    myAudioFormatCombo.SelectedItem = afi;
                    break;
                }
            }
        }

        // Updates the selected timecode source
        private void UpdateTimecodeSourceSelection()
        {
            // Capture only; the stored int is matched against the three entries Initialize added,
            // so 2 selects RS422.
            if (DeviceMode.Capture != DeviceMode) return;

            int tcsource;
            mySettings.GetInt32("CaptureTimecodeSource", 4u, out tcsource);

            foreach (TimecodeSourceItem tsi in myTCSourceCombo.Items)
            {
                if (tsi.Source == (TimecodeSource)tcsource)
                {
                    myTCSourceCombo.SelectedItem = tsi;
                    break;
                }
            }
        }

        /// <summary>
        /// Detaches from any previous Settings object first, so its notifications stop reaching
        /// this page. It then attaches to the new object and loads that object's values into the
        /// controls. Passing null or a non-Settings object leaves the page detached.
        /// </summary>
        public override void SetObject(object pUnk)
        {
            if (null != mySettings)
            {
                mySettings.EndNotifications(this);
            }

            mySettings = pUnk as Settings;

            if (null != mySettings)
            {
                mySettings.BeginNotifications(this);

                // The lock returned here is held while ReadSettings fills the controls and is
                // released in finally even if reading throws; the null check guards disposal when
                // Lock returns nothing.
                HandlerLock ignorePageDirty = myIgnorePageDirty.Lock();
                try
                {
                    ReadSettings(mySettings);
                }
                finally
                {
                    if (null != ignorePageDirty)
                    {
                        ignorePageDirty.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Writes the control values to the attached settings before the base Apply runs. With no
        /// settings attached, it throws ApplicationException instead.
        /// </summary>
        public override void Apply()
        {
            if (null == mySettings)
            {
                throw new ApplicationException("Apply called when mySettings is null");
            }
            WriteSettings(mySettings);
            base.Apply();
        }

        /// <summary>
        /// Re-reads every value for the current mode into the controls whenever a message arrives,
        /// without inspecting the message. It skips the re-read while WriteSettings holds
        /// myIgnoreSettingsMsgs, so the page's own writes are not echoed back.
        /// </summary>
        public void ReceiveMessage(IMessage msg)
        {
            if (null == mySettings)
            {
                return;
            }
            if (myIgnoreSettingsMsgs.Locked)
            {
                return;
            }
            
            ReadSettings(mySettings);
        }

        /// <summary>
        /// Shared by the combo selection changes and the radio button clicks.
        /// </summary>
        private void HandlePageDirty(object sender, EventArgs args)
        {
            OnPageDirty();
        }

        /// <summary>
        /// Copies the bar's value into its value label and marks the page dirty. ReadSettings calls
        /// it with null arguments, which it never reads, to refresh the label after setting Value.
        /// Outside preview mode it does nothing.
        /// </summary>
        private void HandlePreviewBiasChanged(object sender, EventArgs args)
        {
            if (DeviceMode.Preview != DeviceMode) return;
            myBiasBox.Text = myBiasBar.Value.ToString();
            OnPageDirty();
        }

        private void HandleRecEngageDelayChanged(object sender, EventArgs args)
        {
            // Makes the handler a no-op outside print mode, where the delay bar is never placed.
            if (DeviceMode.Print != DeviceMode) return;

            myRecBox.Text = myRecBar.Value.ToString();
            OnPageDirty();
        }

        /// <summary>
        /// Has no mode check, because the offset and tolerance sliders exist in both print and
        /// capture. The label shows hundredths, so a stored 0.25 shows 25.
        /// </summary>
        private void HandleTimecodeOffsetChanged(object sender, EventArgs args)
        {
            myOffBox.Text = myOffBar.Value.ToString();
            OnPageDirty();
        }

        private void HandleTimecodeToleranceChanged(object sender, EventArgs args)
        {
            myTolBox.Text = myTolBar.Value.ToString();
            OnPageDirty();
        }

        /// <summary>
        /// Converts a stored fraction to a whole slider position by adding 0.5 and truncating:
        /// 0.123 gives 12.8 and then 12, while 0.125 gives 13. A result outside the bar's 0..400 or
        /// 0..100 range makes the Value assignment throw.
        /// </summary>
        private int ToPercentage(double val)
        {
            return (int)(val*100.0 + 0.5);
        }

        /// <summary>
        /// Inverse used for writing back: position 25 becomes 0.25, so values keep two decimal
        /// places.
        /// </summary>
        private double FromPercentage(int val)
        {
            return val / 100.0;
        }

        /// <summary>
        /// Each mode reads only its own keys from its own layer (1 preview, 2 print, 4 capture) and
        /// pushes them into the controls. It then calls the slider handlers so the value labels
        /// match the bars.
        /// </summary>
        protected void ReadSettings(ISettingsEx settings)
        {
            if (DeviceMode == DeviceMode.Preview)
            {
                uint previewLayer = 1u;

                bool previewFormatLock;
                uint bias;

                // Video Formats
                UpdateVideoFormatSelection();

                // Preview format lock
                previewFormatLock = false;
                // previewFormatLock is preset to false before GetBool, and the unlock button
                // always takes the inverse, so exactly one of the two buttons ends up checked.
                settings.GetBool("PreviewFormatLock",
                    previewLayer, out previewFormatLock);
                myPreviewFormatLockButton.Checked = previewFormatLock;
                myPreviewFormatUnlockButton.Checked = !previewFormatLock;

                // Bias
                settings.GetUInt32("PreviewBias",
                    previewLayer, out bias);
                // The stored uint is cast to int; a value above 15 is outside the bar's range, and
                // the assignment throws.
                myBiasBar.Value = (int)bias;
                // update the slider text box
                HandlePreviewBiasChanged(null, null);
            }
            else if (DeviceMode == DeviceMode.Print)
            {
                uint printLayer = 2u;
                uint recEngageDelay;
                double offset;
                double tolerance;

                // Record engage delay
                settings.GetUInt32("RecEngageDelay",
                    printLayer, out recEngageDelay);
                // As with bias, a stored delay above 30 is outside the bar's 0..30 range, and the
                // assignment throws.
                myRecBar.Value = (int)recEngageDelay;
                // Update the slider text box.
                HandleRecEngageDelayChanged(null, null);

                // Set timecode offset and tolerance.
                settings.GetDouble("PrintTimecodeOffset",
                    printLayer, out offset);
                myOffBar.Value = ToPercentage(offset);
                settings.GetDouble("PrintTimecodeTolerance",
                    printLayer, out tolerance);
                myTolBar.Value = ToPercentage(tolerance);
                
                // Update the slider text boxes.
                HandleTimecodeOffsetChanged(null, null);
                HandleTimecodeToleranceChanged(null, null);
            }
            else if (DeviceMode == DeviceMode.Capture)
            {
                uint captureLayer = 4u;
                double offset;
                double tolerance;

                // Capture formats
                UpdateVideoFormatSelection();
                UpdateAudioFormatSelection();
                // Timecode source
                UpdateTimecodeSourceSelection();

                // Set timecode offset and tolerance.
                settings.GetDouble("CaptureTimecodeOffset",
                    captureLayer, out offset);
                myOffBar.Value = ToPercentage(offset);
                settings.GetDouble("CaptureTimecodeTolerance",
                      captureLayer, out tolerance);
                myTolBar.Value = ToPercentage(tolerance);

                // Update the slider text boxes.
                HandleTimecodeOffsetChanged(null, null);
                HandleTimecodeToleranceChanged(null, null);
            }
        }

        protected void WriteSettings(ISettingsEx settings)
        {
            // Holds myIgnoreSettingsMsgs across all writes so that ReceiveMessage drops the
            // notifications these Set calls raise; the lock is released in finally even if a write
            // throws.
            HandlerLock ignoreSettingsMsgs = myIgnoreSettingsMsgs.Lock();
            try
            {
                if (DeviceMode == DeviceMode.Preview)
                {
                    uint previewLayer = 1u;

                    // When the combo has no selection, for example because the stored ID matched
                    // no entry, the stored value is left untouched rather than overwritten with a
                    // default.
                    VideoFormatItem vfi = myVideoFormatCombo.SelectedItem as VideoFormatItem;
                    if (null != vfi)
                    {
                        settings.SetInt32("PreviewVideoFormatID",
                            previewLayer, (int)vfi.ConfigID);
                    }

                    settings.SetBool("PreviewFormatLock",
                        previewLayer, myPreviewFormatLockButton.Checked);

                    // The bars have Minimum 0, so the uint cast never sees a negative value.
                    settings.SetUInt32("PreviewBias",
                        previewLayer, (uint)myBiasBar.Value);
                }
                else if (DeviceMode == DeviceMode.Print)
                {
                    uint printLayer = 2u;

                    settings.SetUInt32("RecEngageDelay",
                        printLayer, (uint)myRecBar.Value);

                    // Written as a fraction, so bar position 150 is stored as 1.5.
                    settings.SetDouble("PrintTimecodeOffset",
                        printLayer, FromPercentage(myOffBar.Value));

                    settings.SetDouble("PrintTimecodeTolerance",
                        printLayer, FromPercentage(myTolBar.Value));
                }
                else if (DeviceMode == DeviceMode.Capture)
                {
                    uint captureLayer = 4u;

                    VideoFormatItem vfi = myVideoFormatCombo.SelectedItem as VideoFormatItem;
                    if (null != vfi)
                    {
                        settings.SetInt32("CaptureVideoFormatID",
                            captureLayer, (int)vfi.ConfigID);
                    }

                    AudioFormatItem afi = myAudioFormatCombo.SelectedItem as AudioFormatItem;
                    if (null != afi)
                    {
                        settings.SetInt32("CaptureAudioFormatID",
                            captureLayer, (int)afi.ConfigID);
                    }

                    // Written as the enum's integer, matching the cast back in
                    // UpdateTimecodeSourceSelection.
                    TimecodeSourceItem tsi = myTCSourceCombo.SelectedItem as TimecodeSourceItem;
                    if (null != tsi)
                    {
                        settings.SetInt32("CaptureTimecodeSource",
                            captureLayer, (int)tsi.Source);
                    }

                    settings.SetDouble("CaptureTimecodeOffset",
                        captureLayer, FromPercentage(myOffBar.Value));

                    settings.SetDouble("CaptureTimecodeTolerance",
                        captureLayer, FromPercentage(myTolBar.Value));
                }
            }
            finally
            {
                if (null != ignoreSettingsMsgs)
                {
                    ignoreSettingsMsgs.Dispose();
                }
            }
        }
    }
}
