/*
 * Checks the Decklink property page round trip for each mode. The tests read what the controls
 * show from seeded settings, change the controls, call Apply, and read the values back from
 * Settings on the mode's layer (1, 2 or 4). Further tests check that a Settings change made after
 * SetObject reaches the controls, that Apply without SetObject throws, and that only a user's
 * change marks the page dirty.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Sony.RaldaVo.Decklink;
using Sony.RaldaVo.ExternalVideoDevice;
using Xunit;

namespace Sony.RaldaVo.Tests
{
    // Uses the property page as its host program does: Initialize, formats, SetObject, shown in a window, Apply.
    public class DecklinkTests
    {
        private static PropertyPage Host(DeviceMode mode, Settings settings)
        {
            PropertyPage page = new PropertyPage();
            page.Size = new System.Drawing.Size(400, 240);
            page.Initialize(1033, mode);
            // The tests expect the lists in the order added: index 0 of the video list is SD_5994i
            // and index 0 of the audio list is Hz4800_16_2.
            page.AddVideoConfigID(SDIVideoConfigID.SD_5994i);
            page.AddVideoConfigID(SDIVideoConfigID.HD_1080_5994i);
            page.AddAudioConfigID(SDIAudioConfigID.Hz4800_16_2);
            page.AddAudioConfigID(SDIAudioConfigID.Hz4800_16_8);
            page.SetObject(settings);
            Form host = new Form();
            host.Controls.Add(page);
            // The form is shown so the page runs in a live window as under its host; it is never
            // closed or disposed here.
            host.Show();
            return page;
        }

        private static T[] Find<T>(PropertyPage page)
        {
            // Only the page's direct child controls are searched, in Controls order. The tests
            // rely on that order, for example RadioButton 0 as unlock and 1 as lock.
            return page.Controls.OfType<T>().ToArray();
        }

        [Fact]
        public void PreviewReadsAndWritesLayer1()
        {
            Settings settings = new Settings();
            settings.SetInt32("PreviewVideoFormatID", 1u, (int)SDIVideoConfigID.HD_1080_5994i);
            settings.SetUInt32("PreviewBias", 1u, 3);
            // A different bias on layer 2 checks that the Preview page reads only layer 1: 3 is
            // expected, not 7.
            settings.SetUInt32("PreviewBias", 2u, 7);
            PropertyPage page = Host(DeviceMode.Preview, settings);
            ComboBox format = Find<ComboBox>(page).Single();
            RadioButton[] unlockLock = Find<RadioButton>(page);
            TrackBar bias = Find<TrackBar>(page).Single();
            Assert.Equal("HD 1080 59.94i", format.Text);
            // PreviewFormatLock was never set, so Settings reads it as false and the unlock button
            // is expected to be checked.
            Assert.True(unlockLock[0].Checked);
            Assert.Equal(3, bias.Value);

            format.SelectedIndex = 0;
            unlockLock[1].PerformClick();
            bias.Value = 12;
            page.Apply();

            int formatID;
            bool formatLock;
            uint biasValue;
            settings.GetInt32("PreviewVideoFormatID", 1u, out formatID);
            settings.GetBool("PreviewFormatLock", 1u, out formatLock);
            settings.GetUInt32("PreviewBias", 1u, out biasValue);
            Assert.Equal(SDIVideoConfigID.SD_5994i, (SDIVideoConfigID)formatID);
            Assert.True(formatLock);
            Assert.Equal(12u, biasValue);
        }

        [Fact]
        public void PrintReadsAndWritesLayer2()
        {
            Settings settings = new Settings();
            settings.SetUInt32("RecEngageDelay", 2u, 10);
            settings.SetDouble("PrintTimecodeOffset", 2u, 1.5);
            settings.SetDouble("PrintTimecodeTolerance", 2u, 0.25);
            PropertyPage page = Host(DeviceMode.Print, settings);
            TrackBar[] bars = Find<TrackBar>(page);
            // The track bars are expected to hold hundredths of the stored doubles: 1.5 shows as
            // 150 and 0.25 as 25. The delay is shown as is.
            Assert.Equal(new int[] { 10, 150, 25 }, bars.Select(bar => bar.Value));
            // Only labels that begin with a digit are kept; they are expected to echo the three
            // track bar values.
            Assert.Equal(new string[] { "10", "150", "25" }, Find<Label>(page).Select(label => label.Text).Where(text => text.Length > 0 && char.IsDigit(text[0])));

            bars[0].Value = 30;
            bars[1].Value = 400;
            bars[2].Value = 0;
            page.Apply();

            uint delay;
            double offset, tolerance;
            settings.GetUInt32("RecEngageDelay", 2u, out delay);
            settings.GetDouble("PrintTimecodeOffset", 2u, out offset);
            settings.GetDouble("PrintTimecodeTolerance", 2u, out tolerance);
            Assert.Equal(30u, delay);
            // Setting the bar to 400 is expected to store 400 / 100 = 4.0, and setting it to 0
            // stores 0.0.
            Assert.Equal(4.0, offset);
            Assert.Equal(0.0, tolerance);
        }

        [Fact]
        public void CaptureReadsAndWritesLayer4()
        {
            Settings settings = new Settings();
            settings.SetInt32("CaptureVideoFormatID", 4u, (int)SDIVideoConfigID.HD_1080_5994i);
            settings.SetInt32("CaptureAudioFormatID", 4u, (int)SDIAudioConfigID.Hz4800_16_8);
            settings.SetInt32("CaptureTimecodeSource", 4u, (int)TimecodeSource.RS422);
            settings.SetDouble("CaptureTimecodeOffset", 4u, 2.0);
            settings.SetDouble("CaptureTimecodeTolerance", 4u, 0.5);
            PropertyPage page = Host(DeviceMode.Capture, settings);
            ComboBox[] combos = Find<ComboBox>(page);
            TrackBar[] bars = Find<TrackBar>(page);
            Assert.Equal(new string[] { "HD 1080 59.94i", "48 kHz, 16 bit, 8 channels", "RS-422" }, combos.Select(combo => combo.Text));
            // The offset 2.0 and tolerance 0.5 are expected as 200 and 50, the same hundredths
            // scale as in Print.
            Assert.Equal(new int[] { 200, 50 }, bars.Select(bar => bar.Value));

            combos[0].SelectedIndex = 0;
            combos[1].SelectedIndex = 0;
            // Index 1 of the timecode source list is expected to be HANC, while RS-422 is what the
            // list showed before the change.
            combos[2].SelectedIndex = 1;
            bars[0].Value = 10;
            bars[1].Value = 100;
            page.Apply();

            int video, audio, source;
            double offset, tolerance;
            settings.GetInt32("CaptureVideoFormatID", 4u, out video);
            settings.GetInt32("CaptureAudioFormatID", 4u, out audio);
            settings.GetInt32("CaptureTimecodeSource", 4u, out source);
            settings.GetDouble("CaptureTimecodeOffset", 4u, out offset);
            settings.GetDouble("CaptureTimecodeTolerance", 4u, out tolerance);
            Assert.Equal(SDIVideoConfigID.SD_5994i, (SDIVideoConfigID)video);
            Assert.Equal(SDIAudioConfigID.Hz4800_16_2, (SDIAudioConfigID)audio);
            Assert.Equal(TimecodeSource.HANC, (TimecodeSource)source);
            // Setting the bars to 10 and 100 is expected to store 0.1 and 1.0.
            Assert.Equal(0.1, offset);
            Assert.Equal(1.0, tolerance);
        }

        [Fact]
        public void ReadsBackAChangeMadeElsewhere()
        {
            Settings settings = new Settings();
            PropertyPage page = Host(DeviceMode.Preview, settings);
            settings.SetUInt32("PreviewBias", 1u, 9);
            settings.SetBool("PreviewFormatLock", 1u, true);
            // The controls are expected to follow values written to Settings after SetObject,
            // which Settings announces to its recipients.
            Assert.Equal(9, Find<TrackBar>(page).Single().Value);
            Assert.True(Find<RadioButton>(page)[1].Checked);

            // A page that never got SetObject is expected to throw ApplicationException from
            // Apply.
            Assert.Throws<ApplicationException>(() => new PropertyPage().Apply());
        }

        [Fact]
        public void OnlyAUserChangeDirtiesThePage()
        {
            Settings settings = new Settings();
            settings.SetUInt32("PreviewBias", 1u, 4);
            PropertyPage page = Host(DeviceMode.Preview, settings);
            // Loading the seeded values must not mark the page dirty; ManagedPropertyPage ignores
            // OnPageDirty while myIgnorePageDirty is locked.
            Assert.False(page.IsPageDirty);

            Find<RadioButton>(page)[1].PerformClick();
            Assert.True(page.IsPageDirty);
            page.Apply();
            // The base Apply clears the dirty flag.
            Assert.False(page.IsPageDirty);
        }
    }
}
