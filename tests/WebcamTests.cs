using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Threading;
using webcamtracking;
using Xunit;
using static WindowsApplication3.Tests.TestData;

namespace WindowsApplication3.Tests
{
    public class WebcamTests
    {
        static readonly Rectangle[] NoRectangle = new Rectangle[0];

        // The first report of the tracking, as Form3 receives it
        static OnWebcamChangedEventArgs Track(out List<Point> positions)
        {
            Webcam webcam = new Webcam();
            OnWebcamChangedEventArgs first = null;
            List<Point> copy = null;
            ManualResetEvent reported = new ManualResetEvent(false);
            webcam.WebcamChanged += (sender, e) =>
            {
                if (first == null)
                {
                    // Copied at once, because Webcam clears and refills this same list on each
                    // frame.
                    copy = new List<Point>(e.diodesPosition);
                    first = e;
                    reported.Set();
                }
            };
            webcam.Connect();
            webcam.TrackFingers();
            bool arrived = reported.WaitOne(10000);
            // Disconnect comes before the arrival check so the capture is released even when no
            // report came.
            Assert.True(webcam.Disconnect());
            Assert.True(arrived);
            positions = copy;
            return first;
        }

        /// <summary>
        /// Allows one pixel either way, since the morphology and the integer halving of the
        /// bounding box can shift a centre.
        /// </summary>
        static void AssertNear(Point expected, Point actual)
        {
            Assert.InRange(actual.X, expected.X - 1, expected.X + 1);
            Assert.InRange(actual.Y, expected.Y - 1, expected.Y + 1);
        }

        [Fact]
        public void TwoSpotsGiveTheCentresOfTheLeftmostThenTheRightmost()
        {
            // The right spot is drawn first, so the order must come from the x position and not
            // from the drawing order.
            Frame(NoRectangle, new Rectangle(395, 295, 10, 10), new Rectangle(95, 145, 10, 10));
            List<Point> positions;
            OnWebcamChangedEventArgs e = Track(out positions);

            Assert.Equal(2, positions.Count);
            AssertNear(new Point(100, 150), positions[0]);
            AssertNear(new Point(400, 300), positions[1]);
            Assert.Equal(new Size(640, 480), e.image.Size);
        }

        [Fact]
        public void OneSpotIsReportedTwice()
        {
            // A single spot is both the leftmost and the rightmost.
            Frame(NoRectangle, new Rectangle(295, 195, 10, 10));
            List<Point> positions;
            Track(out positions);

            Assert.Equal(2, positions.Count);
            AssertNear(new Point(300, 200), positions[0]);
            Assert.Equal(positions[0], positions[1]);
        }

        [Fact]
        public void SpecksLargeRegionsAndThinSpotsAreLeftOut()
        {
            // The 2x2 speck is eroded away, the 40x40 square is over the area limit, and the 40x4
            // and 4x40 bars fall outside the 1/3 to 3 ratio.
            Frame(new[] { new Rectangle(50, 50, 2, 2), new Rectangle(500, 100, 40, 40), new Rectangle(100, 400, 40, 4), new Rectangle(600, 300, 4, 40) },
                new Rectangle(295, 195, 10, 10));
            List<Point> positions;
            OnWebcamChangedEventArgs e = Track(out positions);

            Assert.Equal(2, positions.Count);
            AssertNear(new Point(300, 200), positions[0]);
            AssertNear(new Point(300, 200), positions[1]);
            // The erosion wipes the speck from the image shown
            Assert.Equal(0, e.image.GetPixel(50, 50).R);
        }

        [Fact]
        public void NoCameraLeavesItDisconnected()
        {
            // With the frames variable cleared, Connect leaves connected false, so the thread ends
            // at once.
            Environment.SetEnvironmentVariable("WEBCAM_STUB_FRAMES", null);
            Webcam webcam = new Webcam();
            bool reported = false;
            webcam.WebcamChanged += (sender, e) => reported = true;

            webcam.Connect();
            webcam.TrackFingers();

            // The thread field is private. It is read here to check that the loop ended by itself.
            Thread thread = (Thread)typeof(Webcam).GetField("thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(webcam);
            Assert.True(thread.Join(1000));
            Assert.False(reported);
            Assert.True(webcam.Disconnect());
        }
    }
}
