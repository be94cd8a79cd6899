/*
 * Wraps the Windows Bluetooth functions imported from Irprops.cpl to read the first local
 * Bluetooth radio and to list, connect and remove remote devices. BluetoothMat queries the radio
 * once in its constructor and exposes the radio handle through MatHandle. A caller hands that
 * handle to BluetoothPeriph's constructor and methods. BluetoothPeriph runs one device search when
 * it is built and keeps each returned device record in a BluetoothPeriphListe. Later connect or
 * remove calls refresh or drop entries in that same list, matched by address, and callers only
 * read copies of the list through ListePeriph.
 */
using System;
using System.Collections.Generic;            // obligatoire pour les listes
using System.Runtime.InteropServices;

namespace GestionBluetooth
{
    /* ********************************************************
     * Récupérer la liste des adaptateurs bluetooth du posté
     * ********************************************************/
    public class BluetoothMat
    {
        /* Déclaration des constantes */
        const int                       ERROR_SUCCESS = 0;
        /// <summary>
        /// With CharSet.Unicode the name field becomes an inline buffer of this many UTF-16
        /// characters, so changing the value changes the struct size that is sent to the native
        /// code in dwSize.
        /// </summary>
        const int                       BLUETOOTH_MAX_NAME_SIZE = 248;  // Taille max du nom bluetooth

        /* Déclaration des attributs */
        private BluetoothRadioInfo      bluetoothRadioInfo;             // Informations sur l'adaptateur bluetooth
        /// <summary>
        /// Written by BluetoothFindFirstRadio in the constructor, then exposed through MatHandle so
        /// callers can pass it to BluetoothPeriph.
        /// </summary>
        private IntPtr                  matHandle;                      // Adresse HANDLE adaptateur bluetooth

        /* Structure informations bluetooth */
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct BluetoothRadioInfo
        {
            /// <summary>
            /// Must hold the marshaled size of the struct before the struct is passed to
            /// BluetoothGetRadioInfo; Initialiser sets it.
            /// </summary>
            internal UInt32             dwSize;
            internal UInt64             address;
            /// <summary>
            /// ByValTStr marshals the name as a fixed inline buffer rather than a pointer, so the
            /// whole buffer counts in the struct's unmanaged size.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = BLUETOOTH_MAX_NAME_SIZE)]
            internal string             szName;
            internal UInt32             ulClassOfDevice;
            internal UInt16             lmpSubversion;
            internal UInt16             manufacturer;

            internal void Initialiser()
            {
                // Marshal.SizeOf gives the unmanaged layout size, including the inline name
                // buffer, which is the size the native side receives; the managed size of the
                // struct can differ.
                this.dwSize = (UInt32)(Marshal.SizeOf(typeof(BluetoothRadioInfo)));
            }
        }

        /* Structure de recherche des adaptateurs bluetooth */
        private struct BluetoothFindRadioParams
        {
            internal UInt32             dwSize;

            internal void Initialiser()
            {
                this.dwSize = (UInt32)(Marshal.SizeOf(typeof(BluetoothFindRadioParams)));
            }
        }

        /* *********************
         *  Import des DLL
         * *********************/

        [DllImport("Irprops.cpl")]
        static extern UInt32 BluetoothGetRadioInfo(IntPtr hRadio, ref BluetoothRadioInfo pRadioInfo);  

        [DllImport("Irprops.cpl")]
        static extern IntPtr BluetoothFindFirstRadio(ref BluetoothFindRadioParams pbtfrp, out IntPtr phRadio);

        [DllImport("Irprops.cpl")]
        static extern bool BluetoothFindRadioClose(ref IntPtr hFind);

        /* ********************
         * Constructeur 
         * ******************** */

        public BluetoothMat()
        {
            BluetoothFindRadioParams    btfrp = new BluetoothFindRadioParams();
            btfrp.Initialiser();
                     
            // The returned search handle is only tested here and is not kept; only the first radio
            // found is queried, and no further radios are enumerated.
            if (BluetoothFindFirstRadio(ref btfrp, out matHandle).ToInt32() > 0)
            {
                bluetoothRadioInfo = new BluetoothRadioInfo();
                bluetoothRadioInfo.Initialiser();

                // Fills bluetoothRadioInfo in place; the public properties expose whatever the
                // struct holds after this call.
                UInt32 resul = BluetoothGetRadioInfo(matHandle, ref bluetoothRadioInfo);

                BluetoothFindRadioClose(ref matHandle);
            }
            else 
            {
                // When no radio is found, bluetoothRadioInfo stays at its default value, so the
                // numeric properties read 0, SzName is null and MacAdresse gives
                // 00-00-00-00-00-00.
                BluetoothFindRadioClose(ref matHandle);
            }     
        }

        /* *************************/
        /*  Convertion des données */
        /* *************************/

        private static string ConvertToMacAddress(UInt64 address)
        {
            // Hex digits are left-padded to twelve; for example 0xA1B2C3D4E5 gives "A1B2C3D4E5",
            // padded to "00A1B2C3D4E5".
            string retour = address.ToString("X").PadLeft(12, '0');

            // Each position counts the dashes already inserted: after the dash at 2, the next pair
            // ends at 5, then 8, 11 and 14, so the example becomes "00-A1-B2-C3-D4-E5". Values
            // wider than twelve digits keep their extra digits after the fifth dash.
            retour = retour.Insert(2, "-");
            retour = retour.Insert(5, "-");
            retour = retour.Insert(8, "-");
            retour = retour.Insert(11, "-");
            retour = retour.Insert(14, "-");

            return retour;
        }

        /* ************************/
        /* Propriétés publiques  */
        /* ************************/

        public UInt64 Address
        {
            get {return bluetoothRadioInfo.address;}
        }
 
        public UInt32 DwSize
        {
            get{return bluetoothRadioInfo.dwSize;}
        }

        public UInt16 LmpSubversion
        {
            get {return bluetoothRadioInfo.lmpSubversion;}
        }

        public UInt16 Manufacturer
        {
            get {return bluetoothRadioInfo.manufacturer;}
        }

        public string SzName
        {
            get {return bluetoothRadioInfo.szName;}
        }

        public UInt32 UlClassOfDevice
        {
            get {return bluetoothRadioInfo.ulClassOfDevice;}
        }

        public IntPtr MatHandle
        {
            get {return matHandle;}
        }

        public string MacAdresse
        {
           // Recomputed from the stored address on every read.
           get {return ConvertToMacAddress(bluetoothRadioInfo.address) ;}
        }
    }


    /* ******************************************************************** */
    /*         Liste des périphériques bluetooth connectés à bluetooth       */
    /* ******************************************************************** */
    public class BluetoothPeriph
    {
        /* Déclaration des constantes */
        const int                   BLUETOOTH_MAX_NAME_SIZE = 248;              // Taille du nom bluetooth

        /* Attributs privé */
        private BluetoothPeriphListe listePeriph;

        /* Structure détaillant les propriété des périphériques bluetooth*/
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct BluetoothDeviceInfo
        {
            public UInt32           dwSize;
            public UInt64           Address;
            public UInt32           ulClassofDevice;
            /// <summary>
            /// A bool in a marshaled struct defaults to a 4-byte Win32 BOOL, which keeps the
            /// following fields at the offsets the native record uses.
            /// </summary>
            public bool             fConnected;
            public bool             fRemembered;
            public bool             fAuthenticated;
            /// <summary>
            /// SystemTime is eight Int16 fields, 16 bytes, in SYSTEMTIME order.
            /// </summary>
            public SystemTime       stLastSeen;
            public SystemTime       stLastUsed;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = BLUETOOTH_MAX_NAME_SIZE)]
            public string           szName;

            public void Initialiser()
            {
                // Must be called before the struct is passed to a device function; the size
                // includes the inline name buffer.
                this.dwSize = (UInt32)(Marshal.SizeOf(typeof(BluetoothDeviceInfo)));
            }

            private static DateTime ConvertToDateTime(SystemTime systemTime)
            {
                DateTime retour;

                try
                {
                    // A zero year marks a time that was never recorded and maps to default
                    // DateTime (1 January 0001) without throwing; milliseconds and dayOfWeek are
                    // not used.
                    if (systemTime.year != 0)
                        retour = new DateTime((int)systemTime.year, (int)systemTime.month, (int)systemTime.day,
                                        (int)systemTime.hour, (int)systemTime.minute, (int)systemTime.second);
                    else
                        retour = new DateTime();
                }

                catch(Exception e)
                {
                    // Out-of-range components make the DateTime constructor throw; the fallback is
                    // the same default DateTime, with the message written to the console.
                    retour = new DateTime();
                    Console.WriteLine(e.Message);
                }

                return retour;
            }

            /*Propriétés publiques*/
            public string MacAdresse
            {
                get
                {
                    // Nested types may call the enclosing class's private static members, so this
                    // reuses BluetoothPeriph's converter.
                    return BluetoothPeriph.ConvertToMacAddress(Address);
                }
            }

            public DateTime StLastSeen
            {
                get
                {
                    return ConvertToDateTime(stLastSeen);
                }
            }

            public DateTime StLastUsed
            {
                get
                {
                    return ConvertToDateTime(stLastUsed);
                }
            }
        }

        /* Structure recherche périphériques */
        private struct BluetoothDeviceSeachParams
        {
            internal UInt32         dwSize;
            /// <summary>
            /// These flags choose which kinds of device the search returns; like the device record,
            /// they marshal as 4-byte BOOLs.
            /// </summary>
            internal bool           fReturnAuthenticated;
            internal bool           fReturnRemembered;
            internal bool           fReturnUnknown;
            internal bool           fReturnConnected;
            internal bool           fIssueInquiry;
            /// <summary>
            /// Search length in units of 1.28 seconds, set from the constructor argument.
            /// </summary>
            internal byte           cTimeoutMultiplier;
            internal IntPtr         hRadio;

            internal void Initialiser()
            {
                // Must run before BluetoothFindFirstDevice is called.
                this.dwSize = (UInt32)(Marshal.SizeOf(typeof(BluetoothDeviceSeachParams)));
            }
        }

        /* Structure date système */
        public struct SystemTime
        {
            public Int16            year;
            public Int16            month;
            public Int16            dayOfWeek;
            public Int16            day;
            public Int16            hour;
            public Int16            minute;
            public Int16            second;
            public Int16            millisecond;
        }

        /* Booléen service drapeaux */ 
        enum DwServiceFlags: UInt32
        {
            BLUETOOTH_SERVICE_DISABLE = 0x00,
            BLUETOOTH_SERVICE_ENABLE = 0x01
        }

        /* Importd des DLL */
        [DllImport("Irprops.cpl", SetLastError = true)]
        static extern IntPtr BluetoothFindFirstDevice(ref BluetoothDeviceSeachParams pbtsp, ref BluetoothDeviceInfo pbtdi);

        [DllImport("Irprops.cpl", SetLastError = true)]
        static extern bool BluetoothFindNextDevice(IntPtr hFind, ref BluetoothDeviceInfo pbtdi);

        [DllImport("Irprops.cpl", SetLastError = true)]
        static extern bool BluetoothFindDeviceClose(IntPtr hFind);

        [DllImport("Irprops.cpl", SetLastError = true)]
        static extern UInt32 BluetoothUpdateDeviceRecord(ref BluetoothDeviceInfo pbtdi);

        [DllImport("Irprops.cpl", SetLastError = true)]
        static extern UInt32 BluetoothGetDeviceInfo(IntPtr hRadio, ref BluetoothDeviceInfo pbtdi);

        [DllImport("Irprops.cpl", SetLastError = true)]
        static extern UInt32 BluetoothAuthenticateDevice(IntPtr hwndParent, IntPtr hRadio,
            ref BluetoothDeviceInfo pbtdi, Int64 pszPasskey, UInt64 ulPasskeyLength);

        [DllImport("Irprops.cpl", SetLastError = true)]
        static extern UInt32 BluetoothSetServiceState(IntPtr hRadio, ref BluetoothDeviceInfo pbtdi,
            ref Guid pGuidService, DwServiceFlags dwServiceFlags);

        [DllImport("Irprops.cpl", SetLastError = true)]
        static extern UInt32 BluetoothRemoveDevice(ref UInt64 pAddress);

        [DllImport("Irprops.cpl", SetLastError = true)]
        static extern UInt32 BluetoothEnumerateInstalledServices(IntPtr hRadio,
            ref BluetoothDeviceInfo pbtdi, ref UInt32 pcServices, Guid[] pGuidServices);
        
        /* ******************
         *      Constructeur
         * ******************/

        public BluetoothPeriph(IntPtr matHandle, byte dureeDetection)
        {
            listePeriph = new BluetoothPeriphListe();

            BluetoothDeviceInfo             bluetoothDeviceInfo = new BluetoothDeviceInfo();
            bluetoothDeviceInfo.Initialiser();

            BluetoothDeviceSeachParams      bluetoothSeachParams = new BluetoothDeviceSeachParams();
            bluetoothSeachParams.Initialiser();
            // dureeDetection is in seconds and is converted to 1.28-second units; Convert.ToByte
            // rounds to the nearest value, so 10 gives 7.8125, rounded to 8 (about 10.24 s), and
            // the maximum 255 gives 199.
            bluetoothSeachParams.cTimeoutMultiplier = Convert.ToByte(dureeDetection / 1.28);
            bluetoothSeachParams.fReturnUnknown = true;
            bluetoothSeachParams.fReturnAuthenticated = true;
            bluetoothSeachParams.fIssueInquiry = true;
            bluetoothSeachParams.fReturnConnected = true;
            bluetoothSeachParams.fReturnRemembered = true;
            // Limits the search to the radio handle passed in, such as BluetoothMat.MatHandle.
            bluetoothSeachParams.hRadio = matHandle;
            
            IntPtr                      result = BluetoothFindFirstDevice(ref bluetoothSeachParams, 
                                                                ref bluetoothDeviceInfo);

            if (result.ToInt32() > 0)
            {
                // The first record comes from BluetoothFindFirstDevice, so it is stored before the
                // loop; each Add stores a copy of the struct, so reusing bluetoothDeviceInfo for
                // every BluetoothFindNextDevice call leaves earlier entries unchanged.
                listePeriph.Liste.Add(bluetoothDeviceInfo);
                while (BluetoothFindNextDevice(result, ref bluetoothDeviceInfo))
                {
                    listePeriph.Liste.Add(bluetoothDeviceInfo);
                }
            }

            // Runs whether or not the search returned a positive handle.
            BluetoothFindDeviceClose(result);
        }

        /* *****************
         *      Méthodes
         * ***************** */

        /* Connecter un périphérique Bluetooth */
        public void ConnecterPeripherique(IntPtr matHandle, BluetoothDeviceInfo bluetoothDeviceInfo, Guid guid)
        {
            UInt32                      retourService;

            // The service is enabled only when the passed-in record says the device is not
            // connected; the wait and the refresh below run in both cases.
            if (!bluetoothDeviceInfo.fConnected)
            {
                retourService = BluetoothSetServiceState(matHandle, ref bluetoothDeviceInfo, ref guid,
                  DwServiceFlags.BLUETOOTH_SERVICE_ENABLE);
            }
            
            System.Threading.Thread.Sleep(5000);       // Temporisation nécessaire avant requête getDevice
            // bluetoothDeviceInfo is a by-value parameter, so this refresh changes only the local
            // copy; that copy is then written over every stored entry with the same address, and
            // the caller's struct is not modified.
            retourService = BluetoothGetDeviceInfo(matHandle, ref bluetoothDeviceInfo);
            
            for (int i = 0; i < listePeriph.Count; i++)
            {
                // listePeriph[i] returns a copy of the struct, so the replacement has to go
                // through Liste.
                if (listePeriph[i].Address == bluetoothDeviceInfo.Address)
                    listePeriph.Liste[i] = bluetoothDeviceInfo;
            }   
        }

        /* Supprimer / déconnecter un périphérique Bluetooth */
        public void DeconnecterPeripherique(IntPtr matHandle, BluetoothDeviceInfo bluetoothDeviceInfo)
        {
            // The device is removed by address only; its record is then read again after the wait.
            UInt32                      retourService = BluetoothRemoveDevice(ref bluetoothDeviceInfo.Address);
            System.Threading.Thread.Sleep(5000);       // Temporisation nécessaire avant requête getDevice
            retourService = BluetoothGetDeviceInfo(matHandle, ref bluetoothDeviceInfo);

            // The stored entry is kept only when the new read succeeded (status 0) and still
            // reports the device as connected; a failed read or a disconnected device leads to
            // removal.
            if (!((retourService == 0) && (bluetoothDeviceInfo.fConnected)))
            {
                for (int i = 0; i < listePeriph.Count; i++)
                {
                    if (listePeriph[i].Address == bluetoothDeviceInfo.Address)
                        listePeriph.Liste.RemoveAt(i);
                }
            }
        }

        /* Convertir l'adresse sous forme MAC*/
        static string ConvertToMacAddress(UInt64 adress)
        {
            // Same format as BluetoothMat's converter: 0xA1B2C3D4E5 becomes "00-A1-B2-C3-D4-E5".
            string retour = adress.ToString("X").PadLeft(12, '0');

            retour = retour.Insert(2, "-");
            retour = retour.Insert(5, "-");
            retour = retour.Insert(8, "-");
            retour = retour.Insert(11, "-");
            retour = retour.Insert(14, "-");

            return retour;
        }

        /* Propriétés public */
        public BluetoothPeriphListe ListePeriph
        {
            get 
            {
                // Callers get a separate list, so adding or removing entries on it does not change
                // the list that ConnecterPeripherique and DeconnecterPeripherique update.
                return (BluetoothPeriphListe)listePeriph.Clone();
            }
        }
    }
    /* ********************************************
     *  Classe Liste des périrphériques bluetooth
     * ******************************************** */
    public class BluetoothPeriphListe : ICloneable
    {
        /* Attributs */
        List<BluetoothPeriph.BluetoothDeviceInfo>  listePeripheriques;

        /* Constructeur  */
        public BluetoothPeriphListe()
        {
            listePeripheriques = new List<BluetoothPeriph.BluetoothDeviceInfo>();
        }

        public object Clone()
        {
            // MemberwiseClone copies only the reference to the list, so the clone and the original
            // would share one list until it is replaced below.
            object bcOb = this.MemberwiseClone();

            List<BluetoothPeriph.BluetoothDeviceInfo> copieListe = new List<BluetoothPeriph.BluetoothDeviceInfo>();

            for (int i = 0; i < ((BluetoothPeriphListe)bcOb).listePeripheriques.Count; i++)
            {
                // Adding a struct copies it, so each list holds its own device records.
                copieListe.Add(((BluetoothPeriphListe)bcOb).listePeripheriques[i]);
            }

            ((BluetoothPeriphListe)bcOb).listePeripheriques = copieListe;

            return bcOb;
        }

        /* Méthodes  */
        public BluetoothPeriph.BluetoothDeviceInfo this[int indice]
        {
            // Returns a copy of the stored struct, so editing the result changes nothing in the
            // list; an index outside 0 to Count-1 throws ArgumentOutOfRangeException.
            get {return listePeripheriques[indice];}
        }

        public int Count
        {
            get {return listePeripheriques.Count;}
        }

        /* Propriétés internes */
        internal List<BluetoothPeriph.BluetoothDeviceInfo> Liste
        {
            // Gives BluetoothPeriph direct access to the live list, unlike the cloned copy that
            // ListePeriph returns.
            set { listePeripheriques = value; }
            get { return listePeripheriques; }
        }
    }
}
