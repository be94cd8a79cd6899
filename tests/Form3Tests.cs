using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Xunit;
using static WindowsApplication3.Tests.TestData;

namespace WindowsApplication3.Tests
{
    public class Form3Tests
    {
        /// <summary>
        /// Pumps UI messages until the condition holds or 10 seconds pass. It returns silently on
        /// timeout, so the assertion after it reports the failure.
        /// </summary>
        static void PumpUntil(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 10000)
                Application.DoEvents();
        }

        [Fact]
        public void Form3ShowsTheTrackedFramesAndTheWiiMoteCount()
        {
            // No rectangles and two 10x10 spots, one left and one right. The devices file holds
            // the radio line and two Wiimote lines.
            Frame(new Rectangle[0], new Rectangle(195, 245, 10, 10), new Rectangle(445, 245, 10, 10));
            Devices(Radio, "device 0019FD4A2B01 002504 cra " + Wiimote, "device 0019FD4A2B02 002504 cra " + Wiimote);
            Form3 form = new Form3();
            PictureBox picture = (PictureBox)form.Controls.Find("pictureBoxWebcam", true)[0];
            Control diodes = form.Controls.Find("labelDiodes", true)[0];
            Control wiimotes = form.Controls.Find("labelWiiMotes", true)[0];
            form.Show();
            try
            {
                PumpUntil(() => picture.Image != null);
                Assert.NotNull(picture.Image);
                Assert.Equal("Diodes : {X=199,Y=249}  {X=449,Y=249}", diodes.Text);

                // Armed before the click, because a modal prompt opened by the click blocks this
                // thread until it is answered.
                AnswerPrompt(DialogResult.OK);
                ((Button)form.Controls.Find("buttonConnect", true)[0]).PerformClick();
                Assert.Equal("WiiMotes : 2", wiimotes.Text);
            }
            finally
            {
                // Closing the form disconnects the camera
                form.Close();
            }
        }
    }
}
