// Stand-in for Emgu CV and the camera, which no registry serves here: only the members that
// webcamtracking/WebCam.cs calls, on 8-bit gray images. The pixel work itself is in Util/PixelOps.cs.
// The camera's frames are the image files of the folder named by the environment variable
// WEBCAM_STUB_FRAMES, in name order, looping.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;

namespace Emgu.CV
{
    public class Capture : IDisposable
    {
        private static readonly string[] extensions = { ".png", ".bmp", ".jpg", ".jpeg", ".gif" };
        private readonly string[] frames;
        private int next;
        private int width, height;

        public Capture()
        {
            string folder = Environment.GetEnvironmentVariable("WEBCAM_STUB_FRAMES");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                throw new InvalidOperationException("No camera: WEBCAM_STUB_FRAMES names no folder");
            frames = Directory.GetFiles(folder).Where(f => extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.Ordinal).ToArray();
            if (frames.Length == 0)
                throw new InvalidOperationException("No camera: no image in " + folder);
            using (Bitmap first = new Bitmap(frames[0]))
            {
                width = first.Width;
                height = first.Height;
            }
        }

        public void SetCaptureProperty(CAP_PROP property, double value)
        {
            if (property == CAP_PROP.CV_CAP_PROP_FRAME_WIDTH)
                width = (int)value;
            else
                height = (int)value;
        }

        public double GetCaptureProperty(CAP_PROP property)
        {
            return property == CAP_PROP.CV_CAP_PROP_FRAME_WIDTH ? width : height;
        }

        // The next frame, at the size set, in gray
        public Image<Gray, byte> QueryGrayFrame()
        {
            string file = frames[next];
            next = (next + 1) % frames.Length;
            using (Bitmap source = new Bitmap(file))
            using (Bitmap frame = new Bitmap(source, width, height))
            {
                return new Image<Gray, byte>(width, height, PixelOps.ToGray(frame));
            }
        }

        // Each frame file is closed once read: no device stays open
        public void Dispose()
        {
        }
    }

    public class Image<TColor, TDepth>
    {
        private readonly int width, height;
        private readonly byte[] data;

        internal Image(int width, int height, byte[] data)
        {
            this.width = width;
            this.height = height;
            this.data = data;
        }

        private Image<TColor, TDepth> With(byte[] pixels)
        {
            return new Image<TColor, TDepth>(width, height, pixels);
        }

        private static double Level(TColor color)
        {
            return ((Gray)(object)color).Intensity;
        }

        public Image<TColor, TDepth> ThresholdBinary(TColor threshold, TColor maxValue)
        {
            return With(PixelOps.Threshold(data, Level(threshold), Level(maxValue)));
        }

        public Image<TColor, TDepth> Erode(int iterations)
        {
            return With(PixelOps.MinMax(data, width, height, iterations, false));
        }

        public Image<TColor, TDepth> Dilate(int iterations)
        {
            return With(PixelOps.MinMax(data, width, height, iterations, true));
        }

        public Image<TColor, TDepth> Canny(TColor thresh, TColor threshLinking)
        {
            return With(PixelOps.Canny(data, width, height, Level(threshLinking), Level(thresh)));
        }

        public Contour<Point> FindContours()
        {
            return PixelOps.Contours(data, width, height);
        }

        public Contour<Point> FindContours(CHAIN_APPROX_METHOD method, RETR_TYPE type)
        {
            return FindContours();
        }

        public void Draw(Rectangle rect, TColor color, int thickness)
        {
            PixelOps.DrawRectangle(data, width, height, rect, (byte)Level(color), thickness);
        }

        public Bitmap ToBitmap()
        {
            return PixelOps.ToBitmap(data, width, height);
        }
    }

    // One outer border, chained to the next one through HNext
    public class Contour<T>
    {
        private readonly List<Point> points;

        internal Contour(List<Point> points)
        {
            this.points = points;
        }

        public Contour<T> HNext { get; internal set; }

        // Area of the border's polygon
        public double Area
        {
            get
            {
                double twice = 0;
                for (int i = 0; i < points.Count; i++)
                {
                    Point a = points[i], b = points[(i + 1) % points.Count];
                    twice += (double)a.X * b.Y - (double)b.X * a.Y;
                }
                return Math.Abs(twice) / 2;
            }
        }

        public Rectangle BoundingRectangle
        {
            get
            {
                int left = points.Min(p => p.X), top = points.Min(p => p.Y);
                return new Rectangle(left, top, points.Max(p => p.X) - left + 1, points.Max(p => p.Y) - top + 1);
            }
        }
    }

    // The contours here are managed lists: the storage holds nothing
    public class MemStorage : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

namespace Emgu.CV.Structure
{
    public struct Gray
    {
        public Gray(double intensity)
        {
            Intensity = intensity;
        }

        public double Intensity { get; set; }
    }
}

namespace Emgu.CV.CvEnum
{
    public enum CAP_PROP { CV_CAP_PROP_FRAME_WIDTH, CV_CAP_PROP_FRAME_HEIGHT }

    public enum CHAIN_APPROX_METHOD { CV_LINK_RUNS }

    public enum RETR_TYPE { CV_RETR_TREE }
}
