/*
 * Speaks RDM to lighting responders through a USB DMX dongle that vUsbDmxClass exposes: it opens
 * the dongle, discovers responder UIDs and sends GET and SET commands. A command method fills the
 * shared static RdmPacket pTx and calls vusbdmx_rdm. That hands the packet to tx, which wraps it
 * in an RdmFrame with start code, length and checksum and sends it. rx then reads the reply, and
 * AnalyseStandardResponse checks it and replaces the caller's buffer with the reply minus its
 * frame header and checksum. Discovery runs myScanDevices, DiscoveryHead, DiscoveryRecursive,
 * SendUniqueBranch, vusbdmx_rdmdiscovery and AnalyseDiscoveryResponse, and stores the muted UIDs
 * in the static UIDList. The handle, universe, packet, frames, reply buffer and message string are
 * all static and shared, so a handle must be opened by the constructor or myScanDevices before any
 * command, and exchanges must run one after another.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace pegasus
{
    class RdmClass
    {
        /// <summary>
        /// Dongle firmware version read by myScanDevices; the value compared against 0x0601 chooses
        /// OldVersionTimeout.
        /// </summary>
        public uint version {get; set;}
        /// <summary>
        /// Codes returned by ReadAckStatus. GetStatusString matches them in the low byte of a
        /// status, so they share that byte's value space with the flash error codes there.
        /// </summary>
        public const int ACK_TIMEOUT = 14;
        public const int ACK_TIMEOUT_ZERO = 30;

        /// <summary>
        /// All 48 UID bits set. RdmSet expects no reply to this destination and skips the read.
        /// DiscoveryHead also uses it as the upper end of the whole UID range.
        /// </summary>
        public const ulong UID_BROADCAST = (0xFFFFFFFFFFFF);
        /// <summary>
        /// Source UID written by the RdmPacket constructor into every packet until RdmSet replaces
        /// it.
        /// </summary>
        public const ulong UID_STRAND = (0x736C00000003);
        /// <summary>
        /// RdmSet writes this as the source UID, and nothing shown writes the source again, so
        /// every later packet also carries it.
        /// </summary>
        public const ulong UID_UPDATE_FLASH = (0x010101010101);
        /// <summary>
        /// Guard for DiscoveryRecursive against endless re-splitting of a one- or two-UID range;
        /// myScanDevices resets both before each scan.
        /// </summary>
        public static int sameUIDCount = 0;
        public static ulong sameUID = 0;

        /// <summary>
        /// Bit flags for the config argument of vusbdmx_tx. TxConfig 14 is BLOCK|RX|NORETX (2+4+8),
        /// and the 10 in TxTrigger is BLOCK|NORETX (2+8).
        /// </summary>
        public const int VUSBDMX_BULK_CONFIG_DELAY = (0x0001);
        public const int VUSBDMX_BULK_CONFIG_BLOCK = (0x0002);
        public const int VUSBDMX_BULK_CONFIG_RX = (0x0004);
        public const int VUSBDMX_BULK_CONFIG_NORETX = (0x0008);
        public const int VUSBDMX_BULK_CONFIG_SPEED = (0x0080);

        /// <summary>
        /// Status byte from the driver. rx compares TIMEOUT for exact equality and tests the RX_
        /// values from 0x08 upward as separate bits with AND.
        /// </summary>
        public const int VUSBDMX_BULK_STATUS_OK = 0;
        public const int VUSBDMX_BULK_STATUS_TIMEOUT = (0x0001);
        public const int VUSBDMX_BULK_STATUS_TX_START_FAILED = (0x0002);
        public const int VUSBDMX_BULK_STATUS_UNIVERSE_WRONG = (0x0003);
        public const int VUSBDMX_BULK_STATUS_RX_LENGTH_DECODER = (0x0008);
        public const int VUSBDMX_BULK_STATUS_RX_OLD_FRAME = (0x0010);
        public const int VUSBDMX_BULK_STATUS_RX_TIMEOUT = (0x0020);
        public const int VUSBDMX_BULK_STATUS_RX_NO_BREAK = (0x0040);
        public const int VUSBDMX_BULK_STATUS_RX_FRAMEERROR = (0x0080);

        /// <summary>
        /// A frame as it goes over the wire: byte 0 is 0xCC, byte 1 is 0x01, and byte 2 is a length
        /// that counts those three bytes. The packet and two checksum bytes follow. slots counts
        /// the bytes in use. The 257 bytes hold the 3-byte header, at most 252 packet bytes (the
        /// limit tx and vusbdmx_rdm enforce) and the 2-byte checksum.
        /// </summary>
        public class RdmFrame
        {
            public const int MAX_RDM_FRAME_LEN = 257;

            public ushort slots { get; set; }
            public byte[] data { get; set; }
            public RdmFrame()
            {
                slots = 0;
                data = new byte[MAX_RDM_FRAME_LEN];
                for (int jj = 0; jj < MAX_RDM_FRAME_LEN; jj++) data[0] = 0;
            }
        }

        /// <summary>
        /// Arguments passed to vusbdmx_tx, in order, after the slot count and buffer by tx and
        /// tx_only_via_rdm, for every RDM send.
        /// </summary>
        private const byte TxConfig = 14;
        private const float TxTimeout = 0.03f;
        private const float TxBreak = 0.0003f;
        private const float TxMab = 0.00005f;
        /// <summary>
        /// Passed by rx in the vusbdmx_rx argument position that the tx recovery read fills with
        /// its break time.
        /// </summary>
        private const float RxTimeoutRx = 0.0025f;
        private const double AVR = 2.0;

        /// <summary>
        /// Each low-level send compares the handle with this value and returns VUSBDMX_RDM_INPUT on
        /// a match, before touching the dongle.
        /// </summary>
        public const UInt32 INVALID_HANDLE_VALUE = 0x2E49E08;


        /// <summary>
        /// Filled by DiscoveryRecursive in the order UIDs are muted. Only the first TotalDevices
        /// entries are valid; initDevices zeroes the array but leaves TotalDevices alone.
        /// </summary>
        public const int MAX_DEVICE_LIST_COUNT = 128;
        public static ulong[] UIDList = new ulong[MAX_DEVICE_LIST_COUNT];
        public static int TotalDevices = 0;
        
        /// <summary>
        /// bytes receives the 19 raw parameter bytes that RdmCheck copies from a device-info reply.
        /// </summary>
        public class RdmDeviceInfo
        {
            public byte[] bytes { get; set; }
            public ushort RDMProtocolVersion { get; set; }
            public ushort DeviceModelID { get; set; }
            public ushort ProductCategory { get; set; }
            public ulong SoftwareVersionID { get; set; }
            public ushort DMX512Footprint { get; set; }
            public ushort DMX512Personality { get; set; }
            public ushort DMX512StartAddress { get; set; }
            public ushort SubDeviceCount { get; set; }
            public byte SensorCount { get; set; }
            public RdmDeviceInfo()
            {
                bytes = new byte[MAX_RDM_DEVICE_INFO_BYTES];
            }
        }

        /// <summary>
        /// Single shared instance, so each RdmCheck call overwrites the bytes of the previous one.
        /// </summary>
        public static RdmDeviceInfo rdmDeviceInfo = new RdmDeviceInfo();

        /// <summary>
        /// The RDM_ codes are returned beside the negative VUSBDMX_ERROR codes.
        /// RDM_UNABLE_TO_COMMUNICATE has the same value, -1, as VUSBDMX_RDM_INPUT.
        /// </summary>
        public const int MAX_RDM_RX_LEN = 256;
        public const int MAX_RDM_DEVICE_INFO_BYTES = 19;
        public const int RDM_UNABLE_TO_COMMUNICATE = -1;
        public const int RDM_UNABLE_TO_OPEN_FILE = -2;

        /// <summary>
        /// Returns the UID at index dev of the discovered list, or 0 when dev is at or past
        /// TotalDevices.
        /// </summary>
        public static ulong GetUid(int dev)
        {
            if (TotalDevices > dev) return UIDList[dev];
            else return 0;
        }
        /// <summary>
        /// Negative results shared by all exchange methods; a result of zero or more means success
        /// or a count of bytes.
        /// </summary>
        public enum VUSBDMX_ERROR : int
        {
	        VUSBDMX_RDM_INPUT = -1,
	        VUSBDMX_RDM_TX = -10,
	        VUSBDMX_RDM_UNIVERSE = -11,
	        VUSBDMX_RDM_RX = -20,
	        VUSBDMX_RDM_RX_TIMEOUT = -21,
	        VUSBDMX_RDM_RX_FRAMEERROR = -22,
	        VUSBDMX_RDM_RX_NOBREAK = -23,
	        VUSBDMX_RDM_RX_LENGTH = -24,
	        VUSBDMX_RDM_RX_STARTCODE = -25,
	        VUSBDMX_RDM_RX_SUBSTARTCODE = -26,
	        VUSBDMX_RDM_RX_CHECKSUM = -27,
	        VUSBDMX_RDM_COLLISION = -30,
        }

        /// <summary>
        /// Milliseconds to sleep between sending a request and reading its reply; myScanDevices
        /// sets it from the dongle version, and 0 means no sleep.
        /// </summary>
        public static int OldVersionTimeout = 0;

        /// <summary>
        /// Handle and universe used by every public command; both change only in the constructor
        /// and in myScanDevices.
        /// </summary>
        public static UInt32 hnd = 0;
        public static byte universe;
        /// <summary>
        /// Latest status text. Each SetGlobalBuf or direct assignment replaces it, so readers see
        /// only the last message.
        /// </summary>
        private static string myGlobalMsgBuf;

        /// <summary>
        /// Tries dongle indices 0 to 9 and stops at the first that opens; hnd keeps what the last
        /// vusbdmx_open call left in it. The handle is also given to vUsbDmxClass.USBdevice.
        /// </summary>
        public RdmClass()
        {
            for (ushort uHardwareCount = 0; uHardwareCount < 10; uHardwareCount++)
            {
                bool bReturn = vUsbDmxClass.vusbdmx_open(uHardwareCount, ref hnd);
                if (bReturn != false)
                    break;
            }
            vUsbDmxClass.USBdevice = hnd;
            universe = 0;
        }//end ctor

        public static void ClearGlobalBuf()
        {
            myGlobalMsgBuf = "";
        }
        public static void SetGlobalBuf(string str)
        {
            myGlobalMsgBuf = str;
        }
        public static string GetGlobalBuf()
        {
            return myGlobalMsgBuf;
        }

        /// <summary>
        /// Replaces the caller's reference with a fresh zeroed array of len bytes; other references
        /// to the old array keep their contents.
        /// </summary>
        public static void ClearBuf(ref byte[] buf, int len)
        {
            buf = new byte[len];
            for (int i = 0; i < len; i++) buf[i] = 0;
        }

        //get 2 bytes
        public static int ConvertString2Int(string buf)
        {
            int sum = buf[0];
            sum = sum << 8;
            sum |= buf[1];

            return sum;
        }
        public static int ConvertBytes2Int(byte[] buf)
        {
            // Reads the first two bytes big-endian, e.g. {0x01, 0x2C} gives 0x012C = 300; a
            // shorter array throws.
            int sum = buf[0];
            sum = sum << 8;
            sum |= buf[1];

            return sum;
        }

        public void getString(string inStr, char[] outStr)
        {
            outStr = inStr.ToCharArray();
        }

        /// <summary>
        /// Resets the UID entries only; callers that start a new list also set TotalDevices to 0
        /// themselves.
        /// </summary>
        public void initDevices()
        {
            for (int jjj = 0; jjj < MAX_DEVICE_LIST_COUNT; jjj++)
                UIDList[jjj] = 0;
        }

        private static void RdmSleep(int mSec)
        {
            System.Threading.Thread.Sleep(mSec);
        }

        /// <summary>
        /// The message text is delivered through the global buffer, where RdmSet reads it back with
        /// GetGlobalBuf; codes outside the enum give "Unknown error!".
        /// </summary>
        internal static string GetErrorString(int error)
        {
            string errstr = "";
            switch ((VUSBDMX_ERROR)error)
            {
                case VUSBDMX_ERROR.VUSBDMX_RDM_INPUT: //-1
                    SetGlobalBuf("Wrong input parameter!");
                    break;
                case VUSBDMX_ERROR.VUSBDMX_RDM_TX://-10
                    SetGlobalBuf("Transmit failed!");
                    break;
                case VUSBDMX_ERROR.VUSBDMX_RDM_UNIVERSE://-11
                    SetGlobalBuf("Wrong universe number!");
                    break;
                case VUSBDMX_ERROR.VUSBDMX_RDM_RX://-20
                    SetGlobalBuf("Receive failed!"); 
                    break;
                case VUSBDMX_ERROR.VUSBDMX_RDM_RX_TIMEOUT://-21
                    SetGlobalBuf("Receive (timeout)!");
                    break;
                case VUSBDMX_ERROR.VUSBDMX_RDM_RX_FRAMEERROR://-22
                    SetGlobalBuf("Receive (bad frame)!");
                    break;
                case VUSBDMX_ERROR.VUSBDMX_RDM_RX_NOBREAK://-23
                    SetGlobalBuf("Receive (no break)!");
                    break;
                case VUSBDMX_ERROR.VUSBDMX_RDM_RX_LENGTH://-24
                    SetGlobalBuf("Receive (bad length)!");
                    break;
                case VUSBDMX_ERROR.VUSBDMX_RDM_RX_STARTCODE://-25
                    SetGlobalBuf("Wrong startcode!");
                    break;
                case VUSBDMX_ERROR.VUSBDMX_RDM_RX_SUBSTARTCODE://-26
                    SetGlobalBuf("Wrong sub-startcode!");
                    break;
                case VUSBDMX_ERROR.VUSBDMX_RDM_RX_CHECKSUM://-27
                    SetGlobalBuf("Receive (bad checksum)!");
                    break;
                case VUSBDMX_ERROR.VUSBDMX_RDM_COLLISION://-30
                    SetGlobalBuf("Collision detected!");
                    break;
                default :
                    SetGlobalBuf("Unknown error!");
                    break;
            }
            return errstr;
        }

        /// <summary>
        /// Sends a one-slot frame holding a zero byte with config 10, a 0.1 timeout and its own
        /// break and MAB values. Discovery calls it before starting and again after a failed
        /// transmit.
        /// </summary>
        private static void TxTrigger(uint h, byte Universe)
        {
            ushort txSlots;
            byte status = 0;
            byte[] myTxbuf = new byte[2];
            vUsbDmxClass.vusbdmx_tx(h, Universe, 1, myTxbuf, 10, 0.1f, 0.0005f, 0.00002f, out txSlots, ref status);
        }

        //scan dongles
        public string myScanDevices(byte myUniverse, out bool error)
        {
            // error stays true on each early return and becomes false only at the end. The
            // returned text is what the UI shows, while the global buffer carries the discovery
            // result.
            uint uHardwareCount;
            string errstr = "Success";
            char[] temp;
            byte u = 0;
            error = true;

            temp = new char[MAX_DEVICE_LIST_COUNT];
            // Starts each scan with a fresh guard so a UID limited in an earlier scan can be split
            // again.
            sameUID = 0;
            sameUIDCount = 0;

            initDevices();
            ClearGlobalBuf();
            // The handle opened before is released, and the senders get the new one.
            RdmClose();
            // Reopens the dongle after RdmClose, trying indices 0 to 9 like the constructor, and
            // keeps the first that opens.
            for (uHardwareCount = 0; uHardwareCount < 10; uHardwareCount++)
            {
                bool bReturn = vUsbDmxClass.vusbdmx_open(uHardwareCount, ref hnd);
                if (bReturn != false)
                    break;
            }
            vUsbDmxClass.USBdevice = hnd;
            u = myUniverse;
            universe = u;
            if (hnd == INVALID_HANDLE_VALUE)
            {
                errstr = "Invalid dongle handle. Please reconnect!";
                return errstr;
            }
            else if (hnd == INVALID_HANDLE_VALUE)
            {
                errstr = "Invalid dongle handle. Please reconnect!";
                return errstr;
            }
            else
            { }

            // Example: version 0x0600 gives a 50 ms pause between send and read, 0x0602 gives 10
            // ms, and exactly 0x0601 gives none.
            UInt32 Version = 0;
            if (!vUsbDmxClass.vusbdmx_device_version(hnd, ref Version))
            {
                errstr = "ERROR: reading version failed.";
                return errstr;
            }
            else
            {
                version = Version;
                if (version < 0x0601)
                {
                    errstr = "Using 50mSec Timeout (older dongle) Version " + version.ToString("X") + "(Normal)!";
                    OldVersionTimeout = 50;
                }
                else if (version > 0x0601)
                {
                    errstr = "Using Dongle Version " + version.ToString("X") + "(Fast)!";
                    OldVersionTimeout = 10;
                }
                else
                {
                    errstr = "Using Dongle Version " + version.ToString("X") + "(Fast)!";
                    OldVersionTimeout = 0;
                }
            }

            errstr = errstr + ", Found a " + temp.ToString();
            SetGlobalBuf(errstr);
        
            uint t = 0;
            uint lasttime = 0;
            uint trials = 0;
            double speed = 0;
            uint try_search = 0;
            TotalDevices = 0;
            initDevices();
            // Sends one trigger frame on universe 0 before the first discovery pass.
            TxTrigger(hnd, 0);

            // t grows by one per pass and trials resets only after t exceeds 1000, so this loop
            // ends after the first pass that finds devices or after five passes.
            while (try_search < 1 && trials < 5)
            {
                if (DiscoveryHead(hnd, u) > 0)
                {
                    errstr = " " + try_search + " trys!";
                    try_search++;
                }

                trials++;
                t++;
                if (t - lasttime > 1000)
                {
                    if (speed < 1)
                        speed = (double)(trials * 1000) / (t - lasttime);
                    else
                        speed = speed * 0.5 + 0.5 * (double)(trials * 1000) / (t - lasttime);
                    errstr = "speed: " + speed + " updates/second " + "(trys = " + try_search + ")";
                    if (t - lasttime < 2000)
                        lasttime += 1000;
                    else
                        lasttime = t;
                    trials = 0;
                }
            }
            error = false;
            return errstr;
        }//end Scan
        
        //Search for RDM Responders
        private int DiscoveryHead(uint h, byte u)
        {
            // Unmutes every responder first so that devices muted by an earlier scan answer the
            // branch requests again.
            Unmute(h, u, UID_BROADCAST);
            // Searches the whole UID space from 0 to 0xFFFFFFFFFFFF and adds new UIDs to UIDList.
            int Found = DiscoveryRecursive(h, u, 0, UID_BROADCAST);
            string errStr;

            if (Found < 0)
            {
                TxTrigger(h, 0);
                errStr = "Warning: discovery was unable to read any devices.";
                myGlobalMsgBuf = errStr;
                return Found;
            }

            errStr = "Found " + Found.ToString() + " device(s)";
            myGlobalMsgBuf = errStr;
            return Found;
        }

        //Function Returns 0 if success, < 0 if there was a problem
        public static int RdmUnMute(ulong uid)
        {
            // Uses the static handle and universe set when the dongle was opened.
            return Unmute(hnd, universe, uid);
        }

        //Activate or Deactivate a device idntify mode.
        //0x00 = Off, 0xFF = On
        public static int RdmIdentify(ulong uid, byte on_off_value)
        {
            // Builds a SET (class 0x30) of PID 0x1000 carrying one parameter byte, so the packet
            // is 21 + 1 = 22 bytes.
            pTx.data[RdmPacket.RPKT_PIDHI] = pTx.GetHighByte(0x1000);
            pTx.data[RdmPacket.RPKT_PIDLO] = pTx.GetLowByte(0x1000);
            pTx.data[RdmPacket.RPKT_CMDCLS] = 0x30;
            pTx.data[RdmPacket.RPKT_PORT_ID] = 0x01;
            pTx.data[RdmPacket.RPKT_PDL] = 1;//PDL

            // Byte 21 is the first parameter byte after the 21-byte header, whose last byte at
            // offset 20 is the PDL.
            pTx.data[21] = on_off_value;
            pTx.len = (ulong)(0x15 + pTx.data[RdmPacket.RPKT_PDL]);
            pTx.SetDestinationUID(uid);
            // The reply replaces the shared rxdata array; only the sign of the result is passed
            // on.
            int x = vusbdmx_rdm(hnd, universe, (ushort)pTx.len, pTx.data, MAX_RDM_RX_LEN, ref rxdata);
            if (x < 0) return x;
            return 0;
        }

        //Reset to factory settings
        //class = set - 0x30
        public static int RdmFactoryReset(ulong uid)
        {
            // Factory reset carries no parameter data, so the packet is just the 21-byte header.
            pTx.data[RdmPacket.RPKT_PIDHI] = pTx.GetHighByte(0x0090);
            pTx.data[RdmPacket.RPKT_PIDLO] = pTx.GetLowByte(0x0090);
            pTx.data[RdmPacket.RPKT_CMDCLS] = 0x30;
            pTx.data[RdmPacket.RPKT_PORT_ID] = 0x01;
            pTx.data[RdmPacket.RPKT_PDL] = 0;
            pTx.len = (ulong)(0x15 + pTx.data[RdmPacket.RPKT_PDL]);
            pTx.SetDestinationUID(uid);
            int x = vusbdmx_rdm(hnd, universe, (ushort)pTx.len, pTx.data, MAX_RDM_RX_LEN, ref rxdata);
            if (x < 0) return x;
            return 0;
        }

        public static int RdmUpdateLabel(ulong uid, string label)
        {
            pTx.data[RdmPacket.RPKT_PIDHI] = pTx.GetHighByte(0x0082);
            pTx.data[RdmPacket.RPKT_PIDLO] = pTx.GetLowByte(0x0082);
            pTx.data[RdmPacket.RPKT_CMDCLS] = 0x30;
            pTx.data[RdmPacket.RPKT_PORT_ID] = 0x01;
            // Each char is cast to a byte, so only the low 8 bits of each character are sent. The
            // length is capped at the 235 bytes that the 256-byte packet holds after its header.
            pTx.data[RdmPacket.RPKT_PDL] = (byte)Math.Min(label.Length, RdmPacket.RPKT_MAX_LEN - 0x15);
            pTx.len = (ulong)(0x15 + pTx.data[RdmPacket.RPKT_PDL]);

            // Copies the capped number of characters, one byte each, starting right after the
            // header.
            for (int i = 0; i < pTx.data[RdmPacket.RPKT_PDL]; i++)
                pTx.data[21 + i] = (byte)label[i];

            pTx.SetDestinationUID(uid);

            int x = vusbdmx_rdm(hnd, universe, (ushort)pTx.len, pTx.data, MAX_RDM_RX_LEN, ref rxdata);
            if (x < 0) return x;
            return 0;
        }

        public static int RdmUpdateDMXAddress(ulong uid, string address)
        {
            pTx.data[RdmPacket.RPKT_PIDHI] = pTx.GetHighByte(0x00F0);
            pTx.data[RdmPacket.RPKT_PIDLO] = pTx.GetLowByte(0x00F0);
            pTx.data[RdmPacket.RPKT_CMDCLS] = 0x30;
            pTx.data[RdmPacket.RPKT_PORT_ID] = 0x01;
            pTx.data[RdmPacket.RPKT_PDL] = 2;
            pTx.len = (ulong)(0x15 + pTx.data[RdmPacket.RPKT_PDL]);

            // Example: "300" gives 0x012C, sent as 0x01 then 0x2C. Text that is not a number in
            // the Int16 range makes Convert throw, and the exception leaves this method.
            int addr = Convert.ToInt16(address);

            pTx.data[21] = (byte)(addr >> 8);
            pTx.data[22] = (byte)(addr & 0x00FF);

            pTx.SetDestinationUID(uid);

            int x = vusbdmx_rdm(hnd, universe, (ushort)pTx.len, pTx.data, MAX_RDM_RX_LEN, ref rxdata);
            if (x < 0) return x;
            return 0;
        }
        

        /// <summary>
        /// Fills rdmDeviceInfo.bytes with 19 bytes from a GET of PID 0x60, then checks that
        /// fileName can be opened. A failed GET leaves the bytes zeroed and still returns 0 when
        /// the file opens.
        /// </summary>
        public static int RdmCheck(ulong uid, string fileName)
        {
            int i = 0;
            byte[] rxdata = new byte[MAX_RDM_RX_LEN];

            for(; i < MAX_RDM_DEVICE_INFO_BYTES; ++i)
                rdmDeviceInfo.bytes[i] = 0;
            // After RdmGet the buffer holds the reply packet without its frame header, so index 20
            // is the PDL and parameter data starts at 21.
            if (RdmGet(uid, 0x60, ref rxdata) >= 0)
            {
                if (rxdata[20] == MAX_RDM_DEVICE_INFO_BYTES)
                {
                    for (i = 0; i < MAX_RDM_DEVICE_INFO_BYTES; ++i)
                        rdmDeviceInfo.bytes[i] = rxdata[i + 21];
                }
            }


            // An open failure is reported as RDM_UNABLE_TO_OPEN_FILE, with the exception text in
            // the global buffer.
            try
            {
                FileStream fs = new FileStream(fileName, FileMode.Open);
                BinaryReader br = new BinaryReader(fs);
                fs.Close();

            }
            catch (Exception e)
            {
                SetGlobalBuf("Exception: " + e.Message);
                return RDM_UNABLE_TO_OPEN_FILE;
            }

            return 0;
        }

        /// <summary>
        /// Closes only a nonzero handle; hnd keeps its value afterwards.
        /// </summary>
        public void RdmClose()
        {
            if (hnd != 0)
                vUsbDmxClass.vusbdmx_close(hnd);

        }

        //Function Returns 0 if success, < 0 if there was a problem
        //rxbuf will need to be at least MAX_RDM_RX_LEN in length
        public static int RdmGet(ulong uid, ushort pid, ref byte[] rxbuf)
        {
            // Builds a GET (class 0x20) with no parameter data, so the packet is the 21-byte
            // header alone.
            pTx.len = 0x15;
            pTx.data[RdmPacket.RPKT_PIDHI] = pTx.GetHighByte(pid);
            pTx.data[RdmPacket.RPKT_PIDLO] = pTx.GetLowByte(pid);
            pTx.data[RdmPacket.RPKT_CMDCLS] = 0x20;//Class=Get
            pTx.data[RdmPacket.RPKT_PDL] = 0x00;
            pTx.data[RdmPacket.RPKT_PORT_ID] = 0x01;
            pTx.SetDestinationUID(uid);

            // On success rxbuf is replaced by a new array holding the reply packet without its
            // frame header and checksum.
            int x = vusbdmx_rdm(hnd, universe, (ushort)pTx.len, pTx.data, MAX_RDM_RX_LEN, ref rxbuf);
            if (x < 0) return x;

            return 0;
        }

        //Function Returns 0 if success, < 0 if there was a problem
        //rxbuf will need to be at least MAX_RDM_RX_LEN in length
        public static int RdmGetDesc(ulong uid, ushort pid, byte[] txbuf, int txlen, ref byte[] rxbuf)
        {
            // Sends txlen parameter bytes from txbuf after the header, e.g. txlen 2 gives a
            // 23-byte packet and PDL 2.
            pTx.len = (byte)(0x15 + txlen);
            pTx.data[RdmPacket.RPKT_PIDHI] = pTx.GetHighByte(pid);
            pTx.data[RdmPacket.RPKT_PIDLO] = pTx.GetLowByte(pid);
            pTx.data[RdmPacket.RPKT_CMDCLS] = 0x20;//Class=Get
            pTx.data[RdmPacket.RPKT_PDL] = (byte)txlen;
            pTx.data[RdmPacket.RPKT_PORT_ID] = 0x01;

            for (int i = 0; i < txlen; i++)
                pTx.data[21 + i] = txbuf[i];

            pTx.SetDestinationUID(uid);

            int x = vusbdmx_rdm(hnd, universe, (ushort)pTx.len, pTx.data, MAX_RDM_RX_LEN, ref rxbuf);
            if (x < 0) return x;

            return 0;
        }

        /// <summary>
        /// Sends a SET with tx_len parameter bytes. Broadcast SETs wait 50 ms and return 0 without
        /// reading. Other SETs return the error code or 0 and put the reply size in rx_len.
        /// </summary>
        public static int RdmSet(ulong uid, int pid, byte[] tx_buf, byte tx_len, ref byte[] rx_buf, ref byte rx_len)
        {
            pTx.data[RdmPacket.RPKT_PIDHI] = pTx.GetHighByte(pid);
            pTx.data[RdmPacket.RPKT_PIDLO] = pTx.GetLowByte(pid);
            pTx.data[RdmPacket.RPKT_CMDCLS] = 0x30;//Class=Set
            pTx.data[RdmPacket.RPKT_PDL] = tx_len;
            pTx.data[RdmPacket.RPKT_PORT_ID] = 0x01;

            if (tx_len > 0xFF)
                tx_len = 0xFF;

            for (int j = 0; j < tx_len; j++)
                pTx.data[21 + j] = tx_buf[j];

            pTx.len = (ulong)(0x15 + tx_len);
            pTx.SetDestinationUID(uid);
            // From here on every packet built through pTx carries UID_UPDATE_FLASH as its source.
            pTx.SetSourceUID(UID_UPDATE_FLASH);
            // rx_buf is replaced by a zeroed array of the same length before the exchange.
            ClearBuf(ref rx_buf, rx_buf.Length);

            int Length;
            // A read size of 0 makes vusbdmx_rdm return right after sending, because responders do
            // not answer a broadcast.
            if (uid == UID_BROADCAST)
                Length = 0;
            else
                Length = rx_buf.Length;

            int rl = vusbdmx_rdm(hnd, universe, (ushort)pTx.len, pTx.data, (ushort)Length, ref rx_buf);
            if (uid == UID_BROADCAST)
            {
                // Gives the responders 50 ms to act on the broadcast before the caller sends
                // again.
                RdmSleep(50);
                return 0;
            }
            if (rl < 0)
            {
                GetErrorString(rl);
                SetGlobalBuf("--- " + GetGlobalBuf() + " ---: Retrying... ");
                return rl;
            }

            ReadAckStatus(uid, rx_buf, 0x01);
            RdmSleep(10);

            // rl is the packet size from AnalyseStandardResponse, i.e. the frame length byte minus
            // 3, stored in a byte.
            rx_len = (byte)rl;
            return 0;
        }

        /// <summary>
        /// buf is the reply packet without frame header, so index 20 is its PDL. With a PDL of one
        /// or more it returns the byte at 0x10, otherwise ACK_TIMEOUT_ZERO; broadcasts give 0.
        /// </summary>
        public static byte ReadAckStatus(ulong uid, byte[] buf, byte len)
        {
            if (uid == UID_BROADCAST)
                return 0;

            if (len < 0)
                return ACK_TIMEOUT;

            if (buf[20] >= 0x01)      //part of payload data
                return buf[0x10];
            else
                return ACK_TIMEOUT_ZERO;    //no payload data
        }

        /// <summary>
        /// Any nonzero status byte, including the ACK_TIMEOUT codes, counts as true.
        /// </summary>
        public static bool CheckAckStatus(byte ack_status)
        {
            if (ack_status != 0) return true;
            return false;
        }
        /// <summary>
        /// Whole progress steps 0x0050 to 0x0600 map to fixed texts; other values fall to the
        /// low-byte table. Example: 0x000E matches ACK_TIMEOUT and gives "RDM Timeout error! 000E".
        /// </summary>
        public static string GetStatusString(ulong status)
        {
            string str = ""; byte s;
            switch (status)
            {
                case 0x0050:
                    str = "Please Select a file to download";
                    break;
                case 0x0100:
                    str = "Enable download";
                    break;
                case 0x0200:
                    str = "Data verified!";
                    break;
                case 0x0300:
                    str = "Data checksum verified";
                    break;
                case 0x0400:
                    str = "Checksum verified!";
                    break;
                case 0x0500:
                    str = "Flash output verified!";
                    break;
                case 0x0600:
                    str = "Flash Update was successful!";                    
                    break;
                default:
                    // Values that are not whole steps are decoded from their low byte only, which
                    // can also be one of the ACK_TIMEOUT values that ReadAckStatus returns.
                    s = (byte)(status & 0x00FF);
                    switch (s)
                    {
                        case 0x01:
                            str = "Factory ID error!";
                            break;
                        case 0x02:
                            str = "Model ID error!";
                            break;
                        case 0x03:
                            str = "CPU ID error!";
                            break;
                        case 0x04:
                            str = "Page size error!";
                            break;
                        case 0x10:
                            str = "MCU program busy!";
                            break;
                        case ACK_TIMEOUT:
                            str = "RDM Timeout error!";
                            break;
                        case 0xFF:
                            str = "MCU program error!";
                            break;
                        case ACK_TIMEOUT_ZERO:
                            str = "RDM Timeout zero error!";
                            break;
                        default:
                            str = "Timeout Exceeded: ";
                            break;
                    }
                    break;
            }

            // The status is appended as four hex digits, e.g. 0x0200 gives "Data verified! 0200".
            if (str.Length > 0) str = str + " " + status.ToString("X4");

            return str;
        }

        /// <summary>
        /// Sends the same SET repeat times with an optional pause after each and returns the result
        /// of the last one; a repeat of 0 or less sends nothing and returns 0.
        /// </summary>
        public static int RdmSetRepeat(int repeat, ulong uid, int pid, byte[] tx_buf, byte tx_len, ref byte[] rx_buf, ref byte rx_len, int msec_sleep)
        {
            int st; int rt = 0;
            for (st = 0; st < repeat; st++)
            {
                rt = RdmSet(uid, pid, tx_buf, tx_len, ref rx_buf, ref rx_len);
                if (msec_sleep > 0) RdmSleep(msec_sleep);
            }
            return rt;
        }
        /// <summary>
        /// Discovery-class (0x10) command with PID 0x0003 and no parameter data; sent to
        /// UID_BROADCAST it reaches every responder.
        /// </summary>
        public static int Unmute(uint h, byte u, ulong uid)
        {
            pTx.len = 0x15;
            pTx.data[RdmPacket.RPKT_PIDHI] = pTx.GetHighByte(0x0003);
            pTx.data[RdmPacket.RPKT_PIDLO] = pTx.GetLowByte(0x0003);
            pTx.data[RdmPacket.RPKT_CMDCLS] = 0x10;//Class=Discovery
            pTx.data[RdmPacket.RPKT_PORT_ID] = 0x01;
            pTx.data[RdmPacket.RPKT_PDL] = 0x00;
            pTx.SetDestinationUID(uid);

            // A fresh reply buffer is made for each call, so the shared rxdata never carries an
            // older reply into this exchange.
            rxdata = new byte[MAX_RDM_RX_LEN];//Needs to be more that the length expected (22 normally)
            int x = vusbdmx_rdm(h, u, (ushort)pTx.len, pTx.data, MAX_RDM_RX_LEN, ref rxdata);
            if (x < 0) return x;
            return 0;
        }

        /// <summary>
        /// Same as Unmute but with PID 0x0002. DiscoveryRecursive counts a UID as found only when
        /// this returns 0.
        /// </summary>
        public static int Mute(uint h, byte u, ulong uid)
        {
            pTx.len = 0x15;
            pTx.data[RdmPacket.RPKT_PIDHI] = pTx.GetHighByte(0x0002);
            pTx.data[RdmPacket.RPKT_PIDLO] = pTx.GetLowByte(0x0002);
            pTx.data[RdmPacket.RPKT_CMDCLS] = 0x10;//Class=Discovery
            pTx.data[RdmPacket.RPKT_PORT_ID] = 0x01;
            pTx.data[RdmPacket.RPKT_PDL] = 0x00;
            pTx.SetDestinationUID(uid);

            rxdata = new byte[MAX_RDM_RX_LEN];//Needs to be more that the length expected (22 normally)
            int x = vusbdmx_rdm(h, u, (byte)pTx.len, pTx.data, MAX_RDM_RX_LEN, ref rxdata);
            if (x < 0) return x;
            return 0;
        }

        /// <summary>
        /// Sends a discovery branch request for the range uid_min..uid_max. It returns the number
        /// of decoded UID bytes (6 per responder), 0 when nobody answered, or a negative code such
        /// as VUSBDMX_RDM_COLLISION.
        /// </summary>
        private static int SendUniqueBranch(uint h, byte u, ulong uid_min, ulong uid_max, ushort rxsize, ref byte[] rxbuffer)
        {
	        if(h == INVALID_HANDLE_VALUE)
		        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_INPUT;

	        // len must be 33 (21-byte header plus two 6-byte UIDs) before the SetUid calls,
	        // because SetUid skips positions not below len; with 21 the range UIDs at 21 and 27
	        // would not be written.
	        pTx.len = 33;

	        pTx.data[RdmPacket.RPKT_PIDHI] = pTx.GetHighByte(0x0001);
	        pTx.data[RdmPacket.RPKT_PIDLO] = pTx.GetLowByte(0x0001);
	        pTx.data[RdmPacket.RPKT_CMDCLS] = 0x10;//Class=Discovery
	        pTx.data[RdmPacket.RPKT_PDL] = 0x0C;
	        pTx.data[RdmPacket.RPKT_PORT_ID] = 0x01;	
	        int ret; uint pos = 0;

	        // Destination at offset 0 is the broadcast UID, so every unmuted responder in range
	        // can answer.
	        SetUid(ref pTx, UID_BROADCAST, pos);
	        pos = 21;
	        SetUid(ref pTx, uid_min, pos); 
	        pos = 27;
	        SetUid(ref pTx, uid_max, pos);

	        ret = vusbdmx_rdmdiscovery(h, u, (ushort)pTx.len, pTx.data, rxsize, ref rxbuffer);
	        // After a failed transmit a trigger frame is sent before the error is returned.
	        if (ret == (int)VUSBDMX_ERROR.VUSBDMX_RDM_TX)
                TxTrigger(h, u);
	        return ret;

        }

        /// <summary>
        /// Binary search of the UID range. A clean reply mutes and records the UIDs in it, a
        /// collision splits the range at its midpoint and recurses into both halves, and the count
        /// of new UIDs found below is returned. Errors from a sub-range give 0 for that range.
        /// </summary>
        private static int DiscoveryRecursive(uint h, byte u, ulong UidMin, ulong UidMax)
        {
            // buf is replaced during SendUniqueBranch by a 257-byte array holding the decoded
            // UIDs, so its starting size does not limit them.
            byte[] buf = new byte[18];
            int len, i, j;
            int UidsFound = 0;
            ulong uid;


            for (i = 0; i < 18 && i < buf.Length; i++)
                buf[i] = 0;

            /* 1. Broadcast: do we have a single reply? */
            UidsFound = 0;
            int NoOfUIDs;
            do
            {
                // Returns the count of decoded bytes, e.g. 6 for one clean reply or 12 for two
                // replies in one frame.
                len = SendUniqueBranch(h, u, UidMin, UidMax, 18, ref buf);
                if (len == (int)VUSBDMX_ERROR.VUSBDMX_RDM_COLLISION)
                {
                    // The sum of two 48-bit UIDs fits in a ulong. Example: 0 and 0xFFFFFFFFFFFF
                    // give mid 0x7FFFFFFFFFFF, so the halves are 0..0x7FFFFFFFFFFF and
                    // 0x800000000000..0xFFFFFFFFFFFF.
                    ulong mid = (UidMax + UidMin) / 2;

                    if (UidMin <= mid)
                    {
                        // UidMin equals mid only when the range holds one or two UIDs, e.g. 5..6
                        // gives mid 5, and recursing on 5..5 yields the same range again. The
                        // counter allows at most three such recursions for one UidMin until a
                        // different UidMin takes this path.
                        if (UidMin == mid)
                        {
                            if (UidMin != sameUID)
                            {
                                sameUIDCount = 0;
                                sameUID = UidMin;
                            }
                            if (++sameUIDCount <= 3)
                                len = DiscoveryRecursive(h, u, UidMin, mid);
                        }
                        else
                        {
                            len = DiscoveryRecursive(h, u, UidMin, mid);
                        }
                        // A negative result from a sub-range discards the whole branch as 0.
                        if (len < 0) return 0;
                        else if (len > 0) UidsFound += len;    //increment total count
                    }
                    if (mid < UidMax)
                    {
                        len = DiscoveryRecursive(h, u, mid + 1, UidMax);
                        if (len < 0) return 0;
                        else if (len > 0) UidsFound += len;    //increment total count
                    }
                    // A collision result returns here, so the do-loop repeats only for clean
                    // replies.
                    return UidsFound;//return += sub-levels as well and drop back out a recursive level.
                }
                else if (len < 0) return 0;
                else
                {
                    //drop through
                }

                i = 0;
                // Each UID takes 6 bytes of buf. The do-loop repeats the branch request until a
                // pass mutes no UIDs, because the devices found are muted and stop answering.
                NoOfUIDs = len / 6;
                while (len > 0)
                {
                    // Big-endian assembly of 6 bytes, e.g. 12 34 56 78 9A BC gives 0x123456789ABC.
                    uid = 0;
                    uid |= (ulong)buf[i] << 40;
                    uid |= (ulong)buf[i + 1] << 32;
                    uid |= (ulong)buf[i + 2] << 24;
                    uid |= (ulong)buf[i + 3] << 16;
                    uid |= (ulong)buf[i + 4] << 8;
                    uid |= (ulong)buf[i + 5];
                    i += 6;
                    len -= 6;

                    String errStr = "-*- Searching device " + uid.ToString("X") + " -*-";
                    // Only a UID that accepts the mute is added; a muted device stops answering
                    // later branch requests.
                    if (Mute(h, u, uid) == 0)
                    {
                        bool bFoundDevice = true;
                        // Linear check against the UIDs already listed, so a device seen twice is
                        // counted once.
                        for (j = 0; j < TotalDevices; j++)
                        {
                            if (uid == GetUid(j))
                            {
                                bFoundDevice = false;
                                break;
                            }
                        }
                        if (bFoundDevice == true)
                        {
                            errStr = "*** Found NEW device " + uid.ToString("X") + " ***";
                            // A full list of 128 entries takes no more UIDs.
                            if (TotalDevices < MAX_DEVICE_LIST_COUNT) UIDList[TotalDevices++] = uid;
                            UidsFound++;
                        }
                    }
                    else
                    {
                        // An unmuted UID answers again, so it must not keep the do-loop going.
                        errStr = "ERROR Mute Failed for: " + uid.ToString("X");
                        NoOfUIDs--;
                    }
                }
            } while (NoOfUIDs > 0);
            return UidsFound;
        }

        /// <summary>
        /// 16-bit sum of the first slots bytes, wrapping modulo 65536, e.g. 0xCC, 0x01, 0x18 give
        /// 0x00E5.
        /// </summary>
        private static ushort CalcXSum(byte[] buf, ushort slots)
        {
	        ushort xsum = 0;
	        int datapos = 0;
	        while(slots-- > 0)
	        {
		        xsum += buf[datapos];
		        datapos++;
	        }
	        return xsum;
        }

        /// <summary>
        /// Appends the sum of the first f.slots bytes as high then low byte and grows slots by 2;
        /// when fewer than two free bytes remain after f.slots, nothing is appended.
        /// </summary>
        private static void SetChecksum(ref RdmFrame f)
        {
            ushort xsum;
            ushort len = f.slots;
            int pos = len;

            if (len < f.data.Length - 2)
            {
                xsum = CalcXSum(f.data, len);
                f.data[pos] = (byte)(xsum >> 8);
                f.data[pos + 1] = (byte)(xsum & 0xFF);
                f.slots = (ushort)(len + 2);
            }
        }

        /// <summary>
        /// Takes the frame length from byte 2 and compares the sum of that many bytes with the two
        /// bytes that follow. It returns -1 when the frame is too short and -2 on a mismatch; both
        /// cases show a message box.
        /// </summary>
        private static int VerifyChecksum(RdmFrame f)
        {
	        ushort xsum;
	        ushort len;
            len = f.data[2];
	
	        if(f.slots < len+2)
	        {
                MessageBox.Show("Failed to Recieve Checksum.");
		        return -1;
	        }

	        xsum = CalcXSum(f.data, len);
	        if(f.data[len] != (xsum >> 8) || f.data[len+1] != (xsum &0xFF))
	        {
                MessageBox.Show("Calculated Check Sum: " + xsum.ToString() + "\n" + "Passed Check Sum: " + f.data[len].ToString() + f.data[len+1].ToString());
		        return -2;
	        }
	
	        return 0;
        }

        /// <summary>
        /// Example: len 21 gives slots 24 and length byte 24. SetChecksum then sums bytes 0 to 23,
        /// writes the sum at 24 and 25, and raises slots to 26.
        /// </summary>
        private static void PackRdmFrame(ref RdmFrame f, ushort len, ref byte[] buffer)
        {
            f.slots = (ushort)(len + 3);
            for (int j = 0; j < len; j++)
                f.data[j + 3] = buffer[j];

            f.data[0] = 0xCC;
            f.data[1] = 0x01;
            f.data[2] = (byte)(len + 3);

            SetChecksum(ref f);
        }

        /// <summary>
        /// Sends buffer as one RDM frame through the shared fTx. Up to three sends are made, and
        /// after each send whose status is not OK a pending frame is read into fRx. The result is
        /// the number of slots sent or a negative code.
        /// </summary>
        private static int tx(uint h, byte u, ushort len, ref byte[] buffer)
        { 
	        byte status = 1; int i;

	        // 252 packet bytes plus the 3-byte header and 2-byte checksum fill the 257-byte frame.
	        if(h == INVALID_HANDLE_VALUE || len == 0 || buffer == null || len > 252)
		        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_INPUT;

	        PackRdmFrame(ref fTx, len, ref buffer);

	        ushort slots_sent, rx_slots, total_slots, break_pos, rx_size;
	        float timeout, break_time;
	        byte[] rx_buf;
    
	        byte[] myTxbuf = new byte[fTx.data.Length + 10];

	        Array.Copy(fTx.data, myTxbuf, fTx.data.Length);
	        total_slots = fTx.slots;
	        // A failed driver call or a wrong-universe status ends at once; any other non-OK
	        // status triggers a read and another send.
	        for (i = 3; i > 0; i--)
	        {
		        if(!vUsbDmxClass.vusbdmx_tx(h, u, total_slots, myTxbuf, 
			              TxConfig, TxTimeout,
			              TxBreak, TxMab, out slots_sent, ref status))
		        {
			         SetGlobalBuf("ERROR: vusbdmx_tx(): error!\n");
			        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_TX;
		        }
                if (status == VUSBDMX_BULK_STATUS_OK) 
                    break;
                else if (status == VUSBDMX_BULK_STATUS_UNIVERSE_WRONG)
                    return (int)VUSBDMX_ERROR.VUSBDMX_RDM_UNIVERSE;

		        // Reads whatever frame is waiting with a zero timeout so that the next send starts
		        // clear.
		        SetGlobalBuf("WARNING: recovery needed.\n");
		        myDebug("WARNING: recovery needed... after tx", myTxbuf, total_slots);
		        rx_size = (ushort)fRx.data.Length;
		        rx_buf = new byte[rx_size];
		        timeout = 0.0f;
		        break_time = 0.0001f;
		        rx_slots = 0;
		        if(!vUsbDmxClass.vusbdmx_rx(h, u, rx_size, rx_buf, 
			        timeout,
			        break_time, ref rx_slots, out break_pos, ref status))
		        {
			        SetGlobalBuf("ERROR: vusbdmx_rx(): error!\n");
			        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_RX;
		        }
		        fRx.slots = rx_slots;
		        Array.Copy(rx_buf, fRx.data, rx_size);
		        myDebug("WARNING: recovery needed... after rx", rx_buf, rx_slots);
	        }
	        // i reaches 0 only when all three sends got a non-OK status.
	        if(i == 0)
	        {
                SetGlobalBuf("ERROR: recovery from previous recption failed\n");
                 myDebug("ERROR: recovery from previous recption failed\n", myTxbuf, total_slots); 
		        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_TX;
	        }
	        // The returned count includes the header and checksum, e.g. 26 for a 21-byte packet.
	        return fTx.slots;	
        }

        /// <summary>
        /// Same send-and-recover sequence as tx, but it builds its own frames, so fTx and fRx keep
        /// their contents.
        /// </summary>
        private static int tx_only_via_rdm(uint h, byte u, ushort len, ref byte[] buffer)
        {
	        RdmFrame tFrame = new RdmFrame();
            RdmFrame tRecFrame = new RdmFrame();

	        byte status = 1; int i;  

	        if(h == INVALID_HANDLE_VALUE || len == 0 || buffer == null || len > 252)
		        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_INPUT;

	        PackRdmFrame(ref tFrame, len, ref buffer);

	        ushort slots_sent, rx_slots, total_slots, break_pos, rx_size;
	        float timeout, break_time;
	        byte[] rx_buf;
    
	        byte[] myTxbuf = new byte[tFrame.data.Length + 10];
	
	        Array.Copy(tFrame.data, myTxbuf, tFrame.data.Length);
	        total_slots = tFrame.slots;
	        for (i = 3; i > 0; i--)
	        {
		        if(!vUsbDmxClass.vusbdmx_tx(h, u, total_slots, myTxbuf, 
			              TxConfig, TxTimeout,
			              TxBreak, TxMab, out slots_sent, ref status))
		        {
			         SetGlobalBuf("ERROR: vusbdmx_tx(): error!\n");
			        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_TX;
		        }
                if (status == VUSBDMX_BULK_STATUS_OK) 
                    break;
                else if (status == VUSBDMX_BULK_STATUS_UNIVERSE_WRONG)
                    return (int)VUSBDMX_ERROR.VUSBDMX_RDM_UNIVERSE;

		        SetGlobalBuf("WARNING: recovery needed.\n");
		        rx_size = (ushort)tRecFrame.data.Length;
		        rx_buf = new byte[rx_size];
		        timeout = 0.0f;
		        break_time = 0.0001f;
		        rx_slots = 0;
		        if(!vUsbDmxClass.vusbdmx_rx(h, u, rx_size, rx_buf, 
			        timeout,
			        break_time, ref rx_slots, out break_pos, ref status))
		        {
			        SetGlobalBuf("ERROR: vusbdmx_rx(): error!\n");
			        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_RX;
		        }
		        tRecFrame.slots = rx_slots;
		        Array.Copy(rx_buf, tRecFrame.data, rx_size);
	        }
	        if(i == 0)
	        {
                SetGlobalBuf("ERROR: recovery from previous recption failed\n");  
		        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_TX;
	        }
	        return tFrame.slots;	
        }

        /// <summary>
        /// Reads one frame into rxbuffer and returns its slot count, or a negative code mapped from
        /// the driver status.
        /// </summary>
        private static int rx(uint h, byte u, float timeout, bool NeedBreak, ushort rxsize, ref byte[] rxbuffer)
        {
	        ushort rx_slots = 0;
	        byte status = 0; ushort break_pos;

            if (!vUsbDmxClass.vusbdmx_rx(h, u, rxsize, rxbuffer, 
			                timeout, RxTimeoutRx, ref rx_slots, out break_pos, ref status))
	        {
                SetGlobalBuf("ERROR: vusbdmx_rx(): error!\n");
		        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_RX;
	        }
	        if(status != 0)
	        {
		        // Timeout is checked first by exact value; the remaining checks test single bits,
		        // so a status with several bits returns the first matching error.
		        if(status == VUSBDMX_BULK_STATUS_TIMEOUT)
			        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_RX_TIMEOUT;
		        if((status & VUSBDMX_BULK_STATUS_RX_FRAMEERROR) != 0)
			        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_RX_FRAMEERROR;
		        // Without NeedBreak a missing break is accepted, which the discovery read relies
		        // on.
		        if((status & VUSBDMX_BULK_STATUS_RX_NO_BREAK) != 0)
			        if(NeedBreak == true)
				        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_RX_NOBREAK;
		        if((status & VUSBDMX_BULK_STATUS_RX_OLD_FRAME) != 0)
		        {
			        SetGlobalBuf("WARNING: old frame not read\n");
		        }
		        // Old-frame and length-decoder flags only leave a warning; the read still
		        // succeeds.
		        if((status & VUSBDMX_BULK_STATUS_RX_LENGTH_DECODER) != 0)
		        {
			        if(rx_slots != rxbuffer[2] + 2)
			        {
				        SetGlobalBuf("WARNING: RDM length incorrectly decoded.\n");
			        }
		        }
	        }

	        return rx_slots;
        }

        /// <summary>
        /// Checks the start code, sub start code, length byte and checksum of a reply. It then
        /// replaces result with at most resultsize bytes taken from offset 3 and returns the full
        /// packet size.
        /// </summary>
        private static int AnalyseStandardResponse(ref RdmFrame f, ushort resultsize, ref byte[] result)
        {    
	        if(f.slots < 5)
		        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_RX_LENGTH;
	        if(f.data[0] != 0xCC)
		        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_RX_STARTCODE;
	        if(f.data[1] != 0x01)
		        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_RX_SUBSTARTCODE;
	        // Example: slots 26 with length byte 24 passes the test 24 + 2 = 26 and gives size 21.
	        int size = f.data[2] - 3;
	        if(f.data[2]+2 != f.slots)
		        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_RX_LENGTH;
	        if(VerifyChecksum(f) < 0)
		        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_RX_CHECKSUM;
	
	        // A null result skips the copy but still returns the size.
	        if(result != null)
	        {
		        int ressize = size;
		        if(ressize > resultsize)
			        ressize = resultsize;
		        result = new byte[ressize];
		        Array.Copy(f.data, 3, result, 0, ressize);
		         myDebug("-------Standard--------      : ", result, ressize);
	        }

	        return size;
        }

        static void myDebug(string str, byte[] buf) { myDebug(str, buf, buf.Length); }
        static void myDebug(string str, byte[] buf, int len)
        {
            int tlen;
            string tstr = "";
            for (tlen = 0; tlen < len; tlen++)
                tstr += buf[tlen].ToString("X2") + " ";
            return;
        }

        /// <summary>
        /// Scans a discovery reply frame and decodes each response in it into 6 UID bytes in
        /// result. It returns 6 per response, or VUSBDMX_RDM_COLLISION on any malformed part so
        /// that the caller splits the range.
        /// </summary>
        private static int AnalyseDiscoveryResponse(RdmFrame f, ushort resultsize, ref byte[] result)
        {
	        ushort xsum, resp_xsum;
	        uint slots;
	        int i, len = 0; uint len_result = 0;

	        result = new byte[RdmFrame.MAX_RDM_FRAME_LEN];
	        result[0] = 0;

	        byte[] tmp = new byte[RdmFrame.MAX_RDM_FRAME_LEN];

	        slots = f.slots;
	        if(slots > RdmFrame.MAX_RDM_FRAME_LEN) slots = RdmFrame.MAX_RDM_FRAME_LEN;
	        i = 0;

	        while(slots > 0)
	        {
		        // Skips bytes up to the first 0xFE preamble byte, then the run of 0xFE bytes.
		        while(slots > 0 && f.data[i] != 0xFE)
		        {
			        i++;
			        slots--;
		        }
		        while(slots > 0 && f.data[i] == 0xFE)
		        {
			        i++;
			        slots--;
		        }

		        if(slots == 0)
			        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_COLLISION;

		        // The preamble must be followed by 0xAA; anything else is treated as a collision.
		        if(f.data[i] != 0xAA)
			        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_COLLISION;

		        i++;
		        slots--;

		        // 16 bytes must follow: 12 encoded UID bytes and 4 encoded checksum bytes.
		        if(slots < 16)
			        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_COLLISION;

		        int copy_len = f.slots - i;
		        if(copy_len < 12)
			        copy_len = 12;
		        Array.Copy(f.data, i, tmp, 0, copy_len);

		        // The 16-bit sum of the 12 encoded bytes must equal the value whose high byte is
		        // tmp[12] AND tmp[13] and whose low byte is tmp[14] AND tmp[15].
		        xsum = CalcXSum(tmp, 12);
		        resp_xsum = (ushort)(((tmp[12] & tmp[13]) << 8) + 
							        (tmp[14] & tmp[15]));
		        if(xsum != resp_xsum)
			        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_COLLISION;
		        len_result += 6;

	            if (resultsize >= len_result)
	            {
	                // Each UID byte arrives as two encoded bytes whose AND restores it, e.g. 0xBA
	                // and 0x57 give 0x12.
	                result[len++] = (byte)(f.data[i] & f.data[i + 1]);
	                result[len++] = (byte)(f.data[i + 2] & f.data[i + 3]);
	                result[len++] = (byte)(f.data[i + 4] & f.data[i + 5]);
	                result[len++] = (byte)(f.data[i + 6] & f.data[i + 7]);
	                result[len++] = (byte)(f.data[i + 8] & f.data[i + 9]);
	                result[len++] = (byte)(f.data[i + 10] & f.data[i + 11]);
	            }

		        // Moves past this response to look for another one in the same frame.
		        i += 16;
		        slots -= 16;
	        }

	        myDebug("--- Discovery --- : ", result, len);
	        return (int)len_result;
        }
        /// <summary>
        /// Shared reply buffer and request packet; each command overwrites the fields it needs, and
        /// other fields keep what earlier commands wrote.
        /// </summary>
        static byte[] rxdata = new byte[MAX_RDM_RX_LEN];
        static RdmPacket pTx = new RdmPacket();

        /// <summary>
        /// Full request-reply exchange for a packet of txlen bytes. It sends, waits
        /// OldVersionTimeout ms, reads, and checks the reply's response byte and PID. On success
        /// rxbuffer becomes the checked packet and the packet size is returned; with rxsize 0 it
        /// returns 0 after sending.
        /// </summary>
        private static int vusbdmx_rdm(uint h, byte universe, ushort txlen, byte[] txbuffer, ushort rxsize, ref byte[] rxbuffer)
        {
	        ushort i;
            float mytimeout, def_rx_timeout, def_tx_timeout;
	        int slots;
	        ushort realrxsize;

            // Zeroes the caller's buffer first, so it holds no old reply even when the exchange
            // fails.
            if (rxsize > 0)
            {
                for (i = 0; i < rxsize && i < rxbuffer.Length; i++)
                    rxbuffer[i] = 0;
            }

	        if(h == INVALID_HANDLE_VALUE || txlen == 0 || txbuffer == null || 
		        (rxsize > 0 && rxbuffer == null) || txlen > 252)
		        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_INPUT;
	
	        // Whatever rxsize is, the read uses a new 256-byte buffer.
	        realrxsize = MAX_RDM_RX_LEN;
	        rxbuffer = new byte[realrxsize];


	        // Example for txlen 21: send time 0.00035 + 24 × 0.000048 = 0.001502, read time 0.002
	        // + 261 × 0.000144 = 0.039584, total timeout about 0.041086.
	        float defp = 0.00035f;
	        float defl = (txlen + 3) * 0.000048f;
	        def_tx_timeout = defp + defl;
            def_rx_timeout = 0.001f + 0.001f;
	        def_rx_timeout += (realrxsize + 5) * 0.000144f;

	        mytimeout = def_tx_timeout + def_rx_timeout;

	        slots = tx(h, universe, txlen, ref txbuffer);
	        if(slots < 0)
	        {
		        return slots;
	        }
	        // A zero read size stops here, after the send, without reading.
	        if(rxsize <= 0)
		        return 0;

            // Older dongles need this pause between sending and reading.
            if (OldVersionTimeout > 0) RdmSleep(OldVersionTimeout);

	        ushort NewPayloadSize = realrxsize;
            slots = rx(h, universe, mytimeout, true, NewPayloadSize, ref rxbuffer);
	        if(slots < 0)
	        {
		        return slots;
	        }

             myDebug("----- v_rdm_rx():     ",  rxbuffer);
            
            // The raw frame goes into fRx for AnalyseStandardResponse; the copy is capped at the
            // buffer length.
            fRx.slots = (ushort)slots;
            if (rxbuffer.Length < slots)
            {
                slots = rxbuffer.Length;
            }
            Array.Copy(rxbuffer, fRx.data, slots);
            
	        // Byte 16 of the raw frame is checked; any nonzero value there is reported as a
	        // receive timeout.
	        if(rxbuffer[16] != 0)
	        {
		        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_RX_TIMEOUT;
	        }
	        // A reply whose PID differs from the requested one in either byte is rejected.
	        if(txbuffer[18] != rxbuffer[21] || txbuffer[19] != rxbuffer[22])
	        {
		        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_RX_TIMEOUT;
	        }
	        // The packet starts at offset 3 of the raw frame, which is why the PID is at 18/19 in
	        // the request but 21/22 in the reply.
	        return AnalyseStandardResponse(ref fRx, realrxsize, ref rxbuffer);
        }

        /// <summary>
        /// Discovery variant of vusbdmx_rdm. It sends the branch request, reads with a fixed
        /// timeout and no break required, and returns the decoded UID byte count from
        /// AnalyseDiscoveryResponse, 0 when nobody answered, or a negative code.
        /// </summary>
        private static int vusbdmx_rdmdiscovery(uint h, byte universe, ushort txlen, byte[] txbuffer, ushort rxsize, ref byte[] rxbuffer)
        {
	        int slots;
	        float mytimeout;
	        ushort realrxsize = RdmFrame.MAX_RDM_FRAME_LEN;	/* Length + 1 for the 0xfe */

	        if(h == INVALID_HANDLE_VALUE || txlen == 0 || txbuffer == null || 
		        (rxsize > 0 && rxbuffer == null) || txlen > 252)
		        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_INPUT;

            // Fixed read timeout, independent of the packet size.
            mytimeout = 0.01f;

	        slots = tx(h, universe, txlen, ref txbuffer);
	        if(slots < 0)
	        {
                return slots;
	        }

            if (OldVersionTimeout > 0) RdmSleep(OldVersionTimeout);

            rxbuffer = new byte[RdmFrame.MAX_RDM_FRAME_LEN];
            slots = rx(h, universe, mytimeout, false, realrxsize, ref rxbuffer);

	        // A timeout means no responder in the range, which is a valid empty result.
	        if(slots == (int)VUSBDMX_ERROR.VUSBDMX_RDM_RX_TIMEOUT)
	        {
		        /* no devices responded - OK*/
		        return 0;
	        }

	        // A frame error is read as several responders answering at once: pending frames are
	        // drained until the error stops, and a collision is reported so the range is split.
	        if (slots == (int)VUSBDMX_ERROR.VUSBDMX_RDM_RX_FRAMEERROR)
	        {
		        /* UID has repeated due to errors, recover */
                if (OldVersionTimeout > 0) RdmSleep(OldVersionTimeout);
                while (rx(h, universe, mytimeout, false, realrxsize, ref rxbuffer) == (int)VUSBDMX_ERROR.VUSBDMX_RDM_RX_FRAMEERROR) ;
		        return (int)VUSBDMX_ERROR.VUSBDMX_RDM_COLLISION;
	        }

	        if(slots < 0)
	        {
                return slots;
	        }
            fRx.slots = (ushort)slots;
	        Array.Copy(rxbuffer, fRx.data, slots);
             myDebug("----- v_drdm_rx():    ", rxbuffer);
 
	        // resultsize is the slot count, which bounds how many decoded UIDs are copied into
	        // result.
	        return AnalyseDiscoveryResponse(fRx, (ushort)slots, ref rxbuffer);
        }

        /// <summary>
        /// Writes Uid big-endian into 6 bytes at pos, and only when pos is below pTx.len and at
        /// least 6 bytes remain before the end of data.
        /// </summary>
        private static void SetUid(ref RdmPacket pTx, ulong Uid, uint pos)
        {
	        if(pos < pTx.len && pos < pTx.data.Length-6)
	        {
		        pTx.data[pos] = (byte) ((Uid >> 40) & 0xFF);
		        pTx.data[pos+1] = (byte) ((Uid >> 32) & 0xFF);
		        pTx.data[pos+2] = (byte) ((Uid >> 24) & 0xFF);
		        pTx.data[pos+3] = (byte) ((Uid >> 16) & 0xFF);
		        pTx.data[pos+4] = (byte) ((Uid >> 8) & 0xFF);
		        pTx.data[pos+5] = (byte) (Uid & 0xFF);
	        }
        }

        /// <summary>
        /// Reads a big-endian UID from 6 bytes at pos under the same bounds as SetUid, and returns
        /// 0 when out of range.
        /// </summary>
        private static ulong GetUid(RdmPacket pTx, uint pos)
        {
            ulong Uid = 0;
	        if(pos < pTx.len && pos < pTx.data.Length-6)
	        {
		        Uid = (ulong) pTx.data[pos] << 40;
		        Uid |= (ulong) pTx.data[pos+1] << 32;
		        Uid |= (ulong) pTx.data[pos+2] << 24;
		        Uid |= (ulong) pTx.data[pos+3] << 16;
		        Uid |= (ulong) pTx.data[pos+4] << 8;
		        Uid |= (ulong) pTx.data[pos+5];
	        }
	        return Uid;
        }

        /// <summary>
        /// Request packet without frame header: destination 0–5, source 6–11, then transaction,
        /// port, message count, sub-device, command class, PID at 18/19 and PDL at 20. Parameter
        /// data starts at 21.
        /// </summary>
        public class RdmPacket
        {
            public const int RPKT_MAX_LEN = 256;

            public const int RPKT_DEST_ID = 0;
            public const int RPKT_SOURCE_ID = 6;
            public const int RPKT_TRANS_NUM = 12;
            public const int RPKT_PORT_ID = 13;
            public const int RPKT_MSG_COUNT = 14;
            public const int RPKT_SUBDEV1 = 15;
            public const int RPKT_SUBDEV2 = 16;
            public const int RPKT_CMDCLS = 17;
            public const int RPKT_PIDHI = 18;
            public const int RPKT_PIDLO = 19;
            public const int RPKT_PDL = 20;

            /// <summary>
            /// len is the packet length to send, 21 plus the PDL; data always has RPKT_MAX_LEN
            /// bytes.
            /// </summary>
            public ulong len { get; set; }
            public byte[] data { get; set; }
            /// <summary>
            /// New packets default to a broadcast destination, the UID_STRAND source, port 1 and
            /// length 21.
            /// </summary>
            public RdmPacket()
            {
                len = 0x15;
                data = new byte[RPKT_MAX_LEN];
                for (int jj = 0; jj < RPKT_MAX_LEN; jj++) data[0] = 0;
                SetDestinationUID(UID_BROADCAST);//Default to broadcast
                SetSourceUID(UID_STRAND);

                data[RPKT_PORT_ID] = 0x01;
            }
    
            /// <summary>
            /// Example: 0x1000 gives high byte 0x10 and low byte 0x00; bits above 16 are dropped.
            /// </summary>
            public byte GetHighByte(int val)
            {
                return (byte)((val & 0xFF00) >> 8);
            }
            public byte GetLowByte(int val)
            {
                return (byte)(val & 0x00FF);
            }

            /// <summary>
            /// Writes the UID big-endian into bytes 6 to 11.
            /// </summary>
            public void SetSourceUID(ulong uid)
            {
                data[0x06] = (byte)((uid >> 40) & 0xFF);
                data[0x07] = (byte)((uid >> 32) & 0xFF);
                data[0x08] = (byte)((uid >> 24) & 0xFF);
                data[0x09] = (byte)((uid >> 16) & 0xFF);
                data[0x0A] = (byte)((uid >> 8) & 0xFF);
                data[0x0B] = (byte)(uid & 0xFF);
            }

            /// <summary>
            /// Writes the UID big-endian into bytes 0 to 5.
            /// </summary>
            public void SetDestinationUID(ulong uid)
            {
                data[0x00] = (byte)((uid >> 40) & 0xFF);
                data[0x01] = (byte)((uid >> 32) & 0xFF);
                data[0x02] = (byte)((uid >> 24) & 0xFF);
                data[0x03] = (byte)((uid >> 16) & 0xFF);
                data[0x04] = (byte)((uid >> 8) & 0xFF);
                data[0x05] = (byte)(uid & 0xFF);
            }
        }
        /// <summary>
        /// Shared frames: tx packs each send into fTx, and vusbdmx_rdm and vusbdmx_rdmdiscovery
        /// copy each reply into fRx before checking it.
        /// </summary>
        private static RdmFrame fTx = new RdmFrame();
        private static RdmFrame fRx = new RdmFrame();
    }
}
