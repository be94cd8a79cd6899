/*
 * A form shows frames and reported positions from a webcam and lets the user pair or drop
 * Bluetooth controllers whose name matches a fixed string. Frames arrive on the capture thread and
 * reach the picture box through BeginInvoke, with a volatile flag letting only one frame wait for
 * the interface at a time. WiiMoteConnection scans paired devices, drops stale pairings, then
 * pairs new controllers in up to two prompted passes. When it finishes, it reports the number
 * connected through an event that sets a label. Because the buttons call it on the interface
 * thread, that label update needs no Invoke.
 */
using System;

using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Timers;
using webcamtracking;
using GestionBluetooth;


namespace WindowsApplication3
{
    public partial class Form3 : Form
    {
        private Webcam webcam = new Webcam();
        private WiiMoteConnection wiiMoteConnection = new WiiMoteConnection();
        private volatile bool imageEnAttente;       // une image attend encore le thread de l'interface

        public Form3()
        {
            InitializeComponent();
            // Handlers are attached before Form3_Load runs, so the first frame and the first count
            // already have a listener.
            webcam.WebcamChanged += new Webcam.WebcamChangedHandler(webcam_WebcamChanged);
            wiiMoteConnection.WiiMoteConnectionChanged += new WiiMoteConnection.WiiMoteConnectionChangedHandler(wiiMoteConnection_WiiMoteConnectionChanged);
        }

        private void Form3_Load(object sender, EventArgs e)
        {
            // The camera is connected before tracking starts.
            webcam.Connect();
            webcam.TrackFingers();
        }

        private void Form3_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only the camera is released here, and paired controllers stay as they are.
            webcam.Disconnect();
        }

        // Arrive sur le thread de capture : l'image et les positions passent au thread de l'interface,
        // et tant qu'une image l'attend, les suivantes sont sautées
        private void webcam_WebcamChanged(object sender, OnWebcamChangedEventArgs e)
        {
            if (imageEnAttente)
            {
                e.image.Dispose();
                return;
            }
            imageEnAttente = true;
            // The positions are joined into text on the capture thread, so the delegate only
            // assigns finished strings.
            string positions = string.Join("  ", e.diodesPosition);
            BeginInvoke((MethodInvoker)delegate
            {
                // The picture box takes ownership of the new frame, and the frame it replaces is
                // disposed here so its memory is freed.
                Image ancienne = pictureBoxWebcam.Image;
                pictureBoxWebcam.Image = e.image;
                if (ancienne != null)
                    ancienne.Dispose();
                labelDiodes.Text = "Diodes : " + positions;
                // This is cleared only after the frame is shown, so at most one frame is ever
                // queued behind the interface.
                imageEnAttente = false;
            });
        }

        private void buttonConnect_Click(object sender, EventArgs e)
        {
            wiiMoteConnection.Connect();
        }

        private void buttonDisconnect_Click(object sender, EventArgs e)
        {
            wiiMoteConnection.Disconnect();
        }

        /// <summary>
        /// This runs synchronously inside Connect or Disconnect, which the button handlers call on
        /// the interface thread.
        /// </summary>
        private void wiiMoteConnection_WiiMoteConnectionChanged(object sender, OnWiiMoteConnectionChangedEventArgs e)
        {
            labelWiiMotes.Text = "WiiMotes : " + e.NbWiiMoteConnected;
        }
    }

    class WiiMoteConnection
    {
        public delegate void WiiMoteConnectionChangedHandler(object sender, OnWiiMoteConnectionChangedEventArgs e);
        public event WiiMoteConnectionChangedHandler WiiMoteConnectionChanged;

        public void Connect()
        {

            // The result is only read by the loop, so the scan below runs even after Cancel.
            DialogResult result = MessageBox.Show(@"Press simultaneously on the ""1"" and ""2"" buttons of the wiimotes", "WiiMotes connection", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            BluetoothPeriph btPeriph = new BluetoothPeriph(IntPtr.Zero, 0x0001);
            int nbWiiMoteConnected=0;

            //DISCONNECT ALL KNOWN WII
            for (int nWii = 0; nWii < btPeriph.ListePeriph.Count; nWii++)
            {
                // Only entries whose name equals this exact string are handled, and every other
                // device is ignored.
                if (btPeriph.ListePeriph[nWii].szName.Equals("Nintendo RVL-CNT-01"))
                {
                    // A pairing that is remembered but not connected is dropped, while connected
                    // matches are counted for the loop below.
                    if(btPeriph.ListePeriph[nWii].fRemembered && !btPeriph.ListePeriph[nWii].fConnected)
                    {
                        try
                        {
                            int nbPeriph = btPeriph.ListePeriph.Count;
                            btPeriph.DeconnecterPeripherique(IntPtr.Zero, btPeriph.ListePeriph[nWii]);
                            // The next entry moves into the dropped one's place: look at the same index again.
                            if (btPeriph.ListePeriph.Count < nbPeriph)
                                nWii--;
                        }
                        catch
                        {
                            Console.Out.WriteLine("Error during the WiiMote disconnection");
                        }
                    }
                    else if (btPeriph.ListePeriph[nWii].fConnected)
                        nbWiiMoteConnected++;
                }
            }
            int boucleEssai = 0;

            // If two were already connected, the loop is skipped. Otherwise it runs at most two
            // passes while the user keeps pressing OK.
            while ((result == DialogResult.OK) && (nbWiiMoteConnected<2)&&(boucleEssai<2))
            {
                // Each pass counts from zero on a freshly built device list, so the result
                // reflects only the latest scan.
                nbWiiMoteConnected = 0;
                //CONNECT ALL UNKNOWN WII
                btPeriph = new BluetoothPeriph(IntPtr.Zero, 0x0007);

                for (int nWii = 0; nWii < btPeriph.ListePeriph.Count; nWii++)
                {
                    if (btPeriph.ListePeriph[nWii].szName.Equals("Nintendo RVL-CNT-01"))
                    {
                        // Only devices that are neither remembered nor connected get a pairing
                        // attempt, and a failure is logged and skipped.
                        if(!btPeriph.ListePeriph[nWii].fRemembered && !btPeriph.ListePeriph[nWii].fConnected)
                        {
                            try
                            {

                                btPeriph.ConnecterPeripherique(IntPtr.Zero, btPeriph.ListePeriph[nWii], new Guid("00001124-0000-1000-8000-00805F9B34FB"));

                            }
                            catch
                            {
                                Console.Out.WriteLine("Error during the WiiMote connection");
                            }
                        }
                        // The count reads the entry after the attempt, whether or not pairing
                        // succeeded.
                        if(btPeriph.ListePeriph[nWii].fConnected)
                            nbWiiMoteConnected++;
                    }
                }
                boucleEssai++;
                // For example, if pass one finds one controller, boucleEssai becomes 1 and the
                // user is prompted again. If pass two finds two, the loop ends and 2 is reported.
                if ((boucleEssai < 2) && (nbWiiMoteConnected < 2))
                    result = MessageBox.Show(@"Press simultaneously on the ""1"" and ""2"" buttons of the wiimotes", "WiiMotes connection", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);

            }

            RaiseWiiMoteConnectionChangedEvent(new OnWiiMoteConnectionChangedEventArgs(nbWiiMoteConnected));
        }


        public void Disconnect()
        {
            BluetoothPeriph btPeriph = new BluetoothPeriph(IntPtr.Zero, 0x0001);
            int nWii = 0;

            // After a disconnect attempt nWii is not advanced, so the loop moves on only once the
            // entry at that index leaves the list or no longer matches.
            while ((btPeriph.ListePeriph.Count > 0) && (nWii < btPeriph.ListePeriph.Count))
            {
                if (btPeriph.ListePeriph[nWii].szName.Equals("Nintendo RVL-CNT-01"))
                {
                    if (btPeriph.ListePeriph[nWii].fRemembered || btPeriph.ListePeriph[nWii].fConnected)
                    {
                        try
                        {
                            btPeriph.DeconnecterPeripherique(IntPtr.Zero, btPeriph.ListePeriph[nWii]);
                        }
                        catch
                        {
                            Console.Out.WriteLine("Error during the WiiMote disconnection");
                        }
                    }
                    else
                        nWii++;

                }
                else
                    nWii++;
            }
            // Zero is reported whatever the disconnect attempts achieved.
            RaiseWiiMoteConnectionChangedEvent(new OnWiiMoteConnectionChangedEventArgs(0));
        }

        public void RaiseWiiMoteConnectionChangedEvent(OnWiiMoteConnectionChangedEventArgs e)
        {
            // With no subscriber the call does nothing, and otherwise handlers run on the calling
            // thread.
            if (WiiMoteConnectionChanged != null)
            {
                lock (WiiMoteConnectionChanged)
                {
                    WiiMoteConnectionChanged((object)this, e);
                }
            }
        }
    }

    /// <summary>
    /// This event argument carries the controller count, which is fixed when it is built and
    /// exposed read-only.
    /// </summary>
    class OnWiiMoteConnectionChangedEventArgs : System.EventArgs
    {
        private int nbWiiMoteConnected;

        public OnWiiMoteConnectionChangedEventArgs(int nbWiiMoteConnectedTemp)
        {
            nbWiiMoteConnected = nbWiiMoteConnectedTemp;
        }

        public int NbWiiMoteConnected
        {
            get
            {
                return nbWiiMoteConnected;
            }
        }
    }
}
