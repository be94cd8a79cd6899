/*
 * Grabs grayscale frames from the default camera on a background thread, keeps small compact
 * bright blobs, and reports the centres of the leftmost and rightmost ones to subscribers. Connect
 * must succeed before TrackFingers, because the worker loop runs only while the connected flag is
 * set and the capture exists. Each frame is thresholded, cleaned, edge-detected and scanned for
 * contours. The filtered boxes are ordered by horizontal position, and the two extremes become the
 * reported points. Disconnect clears the flag so the loop ends, waits briefly for the thread, then
 * disposes the capture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Drawing;

namespace webcamtracking
{
    public class OnWebcamChangedEventArgs : EventArgs
    {
        public Bitmap image;
        public List<Point> diodesPosition;

        public OnWebcamChangedEventArgs(Image<Gray, byte> imageTemp, List<Point> diodesPositionTemp)
        {
            image = imageTemp.ToBitmap();
            // The list is kept by reference; when Webcam raises the event it is the tracker's own
            // list, which is cleared and refilled on the next frame.
            diodesPosition = diodesPositionTemp;
        }       
    }

    public class Webcam
    {
        private Capture webcam;
        /// <summary>
        /// Set only after the capture opens; the worker loop polls it, so clearing it stops
        /// tracking.
        /// </summary>
        private bool connected;
        private Thread thread;
        private List<Point> diodesPositionList;
        private byte lastNbDiodesFound;
      
        public delegate void WebcamChangedHandler(object sender, OnWebcamChangedEventArgs e);
        public event WebcamChangedHandler WebcamChanged;

        public Webcam()
        {
            diodesPositionList = new List<Point>();
            lastNbDiodesFound = 0;
        }

        /// <summary>
        /// Subscribers run synchronously on the calling thread, which during tracking is the worker
        /// thread.
        /// </summary>
        protected virtual void RaiseWebcamChangedEvent(OnWebcamChangedEventArgs e)
        {
            WebcamChanged(this, e);
        }

        /// <summary>
        /// A failure is only traced and leaves connected false, so calling again retries.
        /// </summary>
        public void Connect()
        {
            if (connected == false) 
            { 
                try
                {
                    webcam = new Capture();
                    webcam.SetCaptureProperty(Emgu.CV.CvEnum.CAP_PROP.CV_CAP_PROP_FRAME_WIDTH, 640);
                    webcam.SetCaptureProperty(Emgu.CV.CvEnum.CAP_PROP.CV_CAP_PROP_FRAME_HEIGHT, 480);
                    connected = true;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
            }
        }

        public void TrackFingers()
        {
            // ProcessImage returns at once if Connect has not succeeded, since its loop condition
            // is checked first.
            thread = new Thread(new ThreadStart(this.ProcessImage));
            thread.Start();
        }

        private void ProcessImage()
        {  

            while (connected == true && webcam != null)
            { 
                Image<Gray, byte> image = webcam.QueryGrayFrame();
                
                // application de la transformation "the real treshold"
                image = image.ThresholdBinary(new Gray(150), new Gray(255));
                // Erosion removes isolated bright pixels before dilation grows the remaining
                // blobs, so tiny specks do not become contours.
                image = image.Erode(1);
                image = image.Dilate(3);

                Gray canny_threshold = new Gray(180);
                Gray canny_threshold_linking = new Gray(120);
                Image<Gray, byte> res = image.Canny(canny_threshold, canny_threshold_linking);

                Contour<Point> contours = res.FindContours();
                contours = res.FindContours(Emgu.CV.CvEnum.CHAIN_APPROX_METHOD.CV_LINK_RUNS, Emgu.CV.CvEnum.RETR_TYPE.CV_RETR_TREE);

                int cpt = 0;

                if(contours != null)
                {
                    SortedList<double, Rectangle> sortedRectangleList = new SortedList<double, Rectangle>();
                    
                    using (new MemStorage())
                    {
                        do
                        {
                            // Keeps blobs with area strictly between 10 and 200 and a
                            // width-to-height ratio between 1/3 and 3.
                            if (contours.Area < 200 && contours.Area > 10)
                            { 
                                if ((float)contours.BoundingRectangle.Width/(float)contours.BoundingRectangle.Height > 0.333)
                                {
                                    if ((float)contours.BoundingRectangle.Width/(float)contours.BoundingRectangle.Height < 3)
                                    {                           
                                        // The key is mainly the left edge; height over ten times
                                        // the frame height adds a fraction of at most 0.1 that
                                        // separates boxes sharing a left edge. At 480 rows, Left
                                        // 100 and Height 12 give 100 + 12/4800 = 100.0025. A box
                                        // whose key already exists is skipped, so the first one
                                        // seen wins.
                                        if (!sortedRectangleList.ContainsKey(contours.BoundingRectangle.Left + contours.BoundingRectangle.Height / (10 * webcam.GetCaptureProperty(Emgu.CV.CvEnum.CAP_PROP.CV_CAP_PROP_FRAME_HEIGHT))))
                                        {
                                            sortedRectangleList.Add(contours.BoundingRectangle.Left + contours.BoundingRectangle.Height / (10 * webcam.GetCaptureProperty(Emgu.CV.CvEnum.CAP_PROP.CV_CAP_PROP_FRAME_HEIGHT)), contours.BoundingRectangle);
                                        }
                                    }
                                } 
                            }
                            contours = contours.HNext;
                        } while (contours != null);
                    }

                    // Cleared even when nothing passes the filters, so subscribers then receive an
                    // empty list.
                    diodesPositionList.Clear();

                    if (sortedRectangleList.Count > 0)
                    {
                        // Index 0 holds the smallest key, the leftmost box, and the last index the
                        // rightmost. Centres use integer division, so Left 100 and Right 112 give
                        // x 106. With a single box both points are equal.
                        diodesPositionList.Add(new Point((sortedRectangleList.Values[0].Left + sortedRectangleList.Values[0].Right) / 2, (sortedRectangleList.Values[0].Top + sortedRectangleList.Values[0].Bottom) / 2));
                        diodesPositionList.Add(new Point((sortedRectangleList.Values[sortedRectangleList.Count - 1].Left + sortedRectangleList.Values[sortedRectangleList.Count - 1].Right) / 2, (sortedRectangleList.Values[sortedRectangleList.Count - 1].Top + sortedRectangleList.Values[sortedRectangleList.Count - 1].Bottom) / 2));

                        // Outlines are drawn on the thresholded image that is sent to subscribers.
                        image.Draw(sortedRectangleList.Values[0], new Gray(200), 5);
                        image.Draw(sortedRectangleList.Values[sortedRectangleList.Count - 1], new Gray(200), 5);
                    }

                    Console.Out.WriteLine("cpt : " + cpt);

                    RaiseWebcamChangedEvent(new OnWebcamChangedEventArgs(image, diodesPositionList));

                    // Paces the loop to at most about 24 frames per second.
                    Thread.Sleep(41);
                }  
            } 
        }

        /// <summary>
        /// Clearing the flag lets the worker finish its current frame; the join waits at most one
        /// second before disposal. Returns true when never connected, and false only when an
        /// exception is caught.
        /// </summary>
        public bool Disconnect()
        {
            try
            {
                if (webcam != null)
                {
                    connected = false;
                    if (thread != null)
                    {
                        thread.Join(1000);
                    }
                    webcam.Dispose();
                }
                return true;
            } 
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                return false;
            }
        }      
    }
}
