// Plays the host program for the Decklink property page, and no more:
// DecklinkExample.exe preview|print|capture
using System;
using System.Windows.Forms;
using Sony.RaldaVo;
using Sony.RaldaVo.Decklink;
using Sony.RaldaVo.ExternalVideoDevice;

namespace Sony.RaldaVo.Decklink.Example
{
    public class DecklinkExample
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // The mode comes from the first argument, matched without regard to case, so "print"
            // gives Print. With no argument it is Preview. A name that is not in the enum makes
            // Enum.Parse throw ArgumentException. A numeric string is also accepted.
            DeviceMode mode = (DeviceMode)Enum.Parse(typeof(DeviceMode), args.Length > 0 ? args[0] : "Preview", true);

            // Each mode's values are seeded on the layer equal to its DeviceMode value (Preview 1,
            // Print 2, Capture 4), so the page opens with them. The read-back below uses the same
            // names and layers.
            Settings settings = new Settings();
            settings.SetInt32("PreviewVideoFormatID", 1u, (int)SDIVideoConfigID.HD_1080_5994i);
            settings.SetBool("PreviewFormatLock", 1u, true);
            settings.SetUInt32("PreviewBias", 1u, 5);
            settings.SetUInt32("RecEngageDelay", 2u, 10);
            settings.SetDouble("PrintTimecodeOffset", 2u, 1.5);
            settings.SetDouble("PrintTimecodeTolerance", 2u, 0.25);
            settings.SetInt32("CaptureVideoFormatID", 4u, (int)SDIVideoConfigID.SD_5994i);
            settings.SetInt32("CaptureAudioFormatID", 4u, (int)SDIAudioConfigID.Hz4800_16_8);
            settings.SetInt32("CaptureTimecodeSource", 4u, (int)TimecodeSource.RS422);
            settings.SetDouble("CaptureTimecodeOffset", 4u, 2.0);
            settings.SetDouble("CaptureTimecodeTolerance", 4u, 0.5);

            // The page gets its mode, then its format lists, then the settings last. The tests
            // build the page in the same order.
            PropertyPage page = new PropertyPage();
            page.Size = new System.Drawing.Size(400, 240);
            page.Initialize(1033, mode);
            page.AddVideoConfigID(SDIVideoConfigID.SD_5994i);
            page.AddVideoConfigID(SDIVideoConfigID.HD_720_5994p);
            page.AddVideoConfigID(SDIVideoConfigID.HD_1080_5994i);
            page.AddAudioConfigID(SDIAudioConfigID.Hz4800_16_2);
            page.AddAudioConfigID(SDIAudioConfigID.Hz4800_16_8);
            page.SetObject(settings);

            Form host = new Form();
            // The title uses the enum name, for example "Decklink Print".
            host.Text = "Decklink " + mode;
            // The client area is 40 pixels taller than the 240-pixel page, which leaves room for
            // the buttons placed at y 248.
            host.ClientSize = new System.Drawing.Size(400, 280);
            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.Location = new System.Drawing.Point(230, 248);
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.Location = new System.Drawing.Point(315, 248);
            host.Controls.Add(page);
            host.Controls.Add(ok);
            host.Controls.Add(cancel);
            // Enter and Esc map to the two buttons. Because each button carries a DialogResult, a
            // click ends ShowDialog with that result.
            host.AcceptButton = ok;
            host.CancelButton = cancel;

            // Cancel, Esc or closing the window returns before Apply, so the settings keep their
            // seeded values and nothing is printed.
            if (DialogResult.OK != host.ShowDialog())
            {
                return;
            }
            // Apply writes the page's edits back into settings. The values printed below are read
            // after this step.
            page.Apply();

            int videoFormat, audioFormat, tcSource;
            bool formatLock;
            uint bias, recEngageDelay;
            double offset, tolerance;
            // Only the chosen mode's layer is read back. Capture is the else branch, so any other
            // parsed value, such as a number, also lands there.
            if (DeviceMode.Preview == mode)
            {
                settings.GetInt32("PreviewVideoFormatID", 1u, out videoFormat);
                settings.GetBool("PreviewFormatLock", 1u, out formatLock);
                settings.GetUInt32("PreviewBias", 1u, out bias);
                Console.WriteLine("PreviewVideoFormatID = {0}", (SDIVideoConfigID)videoFormat);
                Console.WriteLine("PreviewFormatLock = {0}", formatLock);
                Console.WriteLine("PreviewBias = {0}", bias);
            }
            else if (DeviceMode.Print == mode)
            {
                settings.GetUInt32("RecEngageDelay", 2u, out recEngageDelay);
                settings.GetDouble("PrintTimecodeOffset", 2u, out offset);
                settings.GetDouble("PrintTimecodeTolerance", 2u, out tolerance);
                Console.WriteLine("RecEngageDelay = {0}", recEngageDelay);
                Console.WriteLine("PrintTimecodeOffset = {0}", offset);
                Console.WriteLine("PrintTimecodeTolerance = {0}", tolerance);
            }
            else
            {
                settings.GetInt32("CaptureVideoFormatID", 4u, out videoFormat);
                settings.GetInt32("CaptureAudioFormatID", 4u, out audioFormat);
                settings.GetInt32("CaptureTimecodeSource", 4u, out tcSource);
                settings.GetDouble("CaptureTimecodeOffset", 4u, out offset);
                settings.GetDouble("CaptureTimecodeTolerance", 4u, out tolerance);
                Console.WriteLine("CaptureVideoFormatID = {0}", (SDIVideoConfigID)videoFormat);
                Console.WriteLine("CaptureAudioFormatID = {0}", (SDIAudioConfigID)audioFormat);
                Console.WriteLine("CaptureTimecodeSource = {0}", (TimecodeSource)tcSource);
                Console.WriteLine("CaptureTimecodeOffset = {0}", offset);
                Console.WriteLine("CaptureTimecodeTolerance = {0}", tolerance);
            }
        }
    }
}
