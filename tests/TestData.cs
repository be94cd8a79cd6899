using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using Xunit;

// The stand-ins read their data from process-wide variables: the tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindowsApplication3.Tests
{
    static class TestData
    {
        public const string Wiimote = "Nintendo RVL-CNT-01";
        public const string Radio = "radio 001A7DDA7113 20010C 10 4096 PC-SALON";

        // A new devices file each time, so that the Bluetooth stand-in reads it afresh
        public static void Devices(params string[] lines)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllLines(path, lines);
            Environment.SetEnvironmentVariable("BLUETOOTH_STUB_DEVICES", path);
        }

        // A folder of one dark 640x480 frame with the given bright rectangles and spots (x, y, width, height)
        public static void Frame(Rectangle[] rectangles, params Rectangle[] spots)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            using (Bitmap frame = new Bitmap(640, 480))
            using (Graphics g = Graphics.FromImage(frame))
            {
                g.Clear(Color.FromArgb(30, 30, 30));
                foreach (Rectangle r in rectangles)
                    g.FillRectangle(Brushes.White, r);
                foreach (Rectangle s in spots)
                    g.FillEllipse(Brushes.White, s);
                frame.Save(Path.Combine(folder, "frame.png"), ImageFormat.Png);
            }
            Environment.SetEnvironmentVariable("WEBCAM_STUB_FRAMES", folder);
        }

        // Answers the next message box shown on this thread as a user would, with its OK or Cancel button
        public static void AnswerPrompt(DialogResult answer)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form form in new ArrayList(Application.OpenForms))
                    if (form.Modal)
                    {
                        timer.Dispose();
                        ((Button)(answer == DialogResult.OK ? form.AcceptButton : form.CancelButton)).PerformClick();
                        return;
                    }
            };
            timer.Start();
        }
    }
}
