/*
 * Builds framed messages in one shared buffer and sends them to the USB-to-DMX interface through
 * vUsbDmxClass.tx_special. It also reads the header of a download file. A frame holds a 2-byte
 * address, a command, the total length, a zero byte and a message counter, then data from index 6
 * and a one-byte checksum. The record length from ReadHeader or CreateHeader sets how many bytes
 * SendFile and SendEPFile send per record, and both add what they send to mChecksum. Non-record
 * frames reset the counter that record frames advance.
 */
using System;
using System.Text;
using System.IO;
using System.Windows.Forms;

namespace pegasus
{
    public class ZenreroCfgFileData
    {
        public int fileType, lumId, loadAddr;        
        public string fileName;
    }

    public class ZenreroClass
    {
        #region Defines
        private const int kMAX_LUM_ID = 512;
        private const int kMAX_NUM_LUM_IDS = 20;
        private const int kMAX_RECORDLEN = 255;
        private const int kMAX_NUM_RECORDS = 65535;
        private const int kMAX_BYTES_PER_MSG = 255;
        /// <summary>
        /// Six header bytes plus the trailing checksum.
        /// </summary>
        private const byte kMIN_MSG_SIZE = 7;
        /// <summary>
        /// The 255-byte message limit less the 7 framing bytes.
        /// </summary>
        private const int kMAX_CMD_DATA_SIZE = 248;
        private const int kMAX_STR_LEN = 12;
        private const byte kOS_DOWNLOAD = 1;
        private const byte kOS_RECORD = 2;
        private const byte kHARD_RESET = 3;
        private const byte kRTRN_LUM_INFO = 4;
        private const byte kDOWNLOAD_COMPLETE = 5;
        private const int kMAX_NUM_FILES_NEW = 64;
        private const int kMAX_NUM_CFG_FILES = 128;
        #endregion


        public byte mLumId;
        public byte mNumLumIds;
        public string mLumIdStr;
        public int mNumRecords;
        public byte mMsgCnt;
        private int mRecordLen;
        public byte mEEpromFlag;
        /// <summary>
        /// SendFile adds its data bytes here and SendEPFile adds its address and data bytes;
        /// nothing in this class resets it.
        /// </summary>
        public UInt32 mChecksum;
        public string currentDir;
        public string savedDir;
        public int cfgCount;
        public ushort kBROADCAST_ADDR = 0xFFFF;
        public byte[] dateArray = new byte[5];

        public BinaryReader binReader;
        private byte[] mSyncBuff = new byte[kMAX_BYTES_PER_MSG];
        /// <summary>
        /// Every send method writes its data from index 6 onward and ConstructMsg fills the rest,
        /// so each call overwrites the previous frame.
        /// </summary>
        public byte[] XMitBuffer = new byte[kMAX_BYTES_PER_MSG];
        public int binLumId;
        public int binAddress;

        #region For 2.0.0 version
        public int MAX_NUM_FILES = 64;
        public int MAX_NUM_CFG_FILES = 128;
        public int fileindex;
        #endregion

        #region For 2.3.0 version
        public ZenreroCfgFileData[] zenreroCfgData = new ZenreroCfgFileData[64];
        public string[] fileList = new string[128];
        #endregion

        #region For 1.3.0 Version
        public byte[] bufnew = new byte[513];//to store the from the show file
        #endregion

        public char[] product = new char[64];
        public bool appCode = true;
        /// <summary>
        /// mSyncBuff gets 25 bytes of 0x94, then 25 of 0x63; the rest stay zero.
        /// </summary>
        public ZenreroClass()
        {

            int i;
            for (i = 0; i < 25; i++)
            {
                mSyncBuff[i] = 0x94;
            }
            for (i = 25; i < 50; i++)
            {
                mSyncBuff[i] = 0x63;
            }
        }

        /// <summary>
        /// Reads the header and rejects zero or out-of-range luminaire id count, record count or
        /// record length; an empty file has no id count.
        /// </summary>
        public bool ValidateFiles(string iFileInfo)
        {

            // The finally block closes the file even when a header shorter than its fields makes
            // ReadHeader throw; that exception still reaches the caller.
            BinaryReader binReader = new BinaryReader(File.Open(iFileInfo, FileMode.Open, FileAccess.Read));
            mNumLumIds = 0;
            try
            {
                ReadHeader(binReader);
            }
            finally
            {
                binReader.Close();
            }
            
            if (mNumLumIds > kMAX_NUM_LUM_IDS || mNumLumIds == 0)
                return false;//invalid Number of LumIds

            if (mNumRecords > kMAX_NUM_RECORDS || mNumRecords == 0)
                return false;//invalid Number of records

            // The record and the 3-byte EEPROM address must fit the data bytes of one message.
            if (mRecordLen + 3 > kMAX_CMD_DATA_SIZE || mRecordLen == 0)
                return false; //invalid record length

            return true;

        }

        /// <summary>
        /// Layout: 4 date bytes, id count, id, a 12-byte name cut at its first zero byte, record
        /// count and record length as 2 big-endian bytes each (0x00, 0x40 gives 64), then the
        /// EEPROM flag. At end of stream the fields keep their values.
        /// </summary>
        public void ReadHeader(BinaryReader binReader)
        {
            int i;
            StringBuilder lumIdStr = new StringBuilder("", kMAX_STR_LEN);
            byte[] str = new byte[12];
            
            if (binReader.PeekChar() != -1)
            {
                dateArray = binReader.ReadBytes(4);
                mNumLumIds = binReader.ReadByte();
                mLumId = binReader.ReadByte();


                str = binReader.ReadBytes(kMAX_STR_LEN);
                for (i = 0; i < kMAX_STR_LEN; i++)
                {
                    if (str[i] == 0)
                        break;
                    lumIdStr.Append(  System.Convert.ToChar( str[i]));
                }
                mLumIdStr = lumIdStr.ToString();
                mNumRecords = binReader.ReadByte() << 8;
                mNumRecords = mNumRecords + binReader.ReadByte();
                mRecordLen = binReader.ReadByte() << 8;
                mRecordLen = mRecordLen + binReader.ReadByte();
                mEEpromFlag = binReader.ReadByte();
            }
        }

        /// <summary>
        /// Sets a one-id header with 64-byte records and the EEPROM flag on; mNumRecords and
        /// mLumIdStr keep their values.
        /// </summary>
        public void CreateHeader( int mon, int day, int yr, int lumId)
        {
            StringBuilder lumIdStr = new StringBuilder("", kMAX_STR_LEN);

            dateArray[0] = (byte)mon;
            dateArray[1] = (byte)day;
            dateArray[2] = (byte)yr;
            mNumLumIds = 1;
            mLumId = (byte)lumId;
            mRecordLen = 64;
            mEEpromFlag = 1;
        }

        public void CreateHeader(BinaryReader binReader, int lumId)
        {
            StringBuilder lumIdStr = new StringBuilder("", kMAX_STR_LEN);

            dateArray[0] = 7;
            dateArray[1] = 12;
            dateArray[2] = 10;
            
            mNumLumIds =1;
            mLumId = (byte)lumId;
            mRecordLen = 64;
            mEEpromFlag = 1;
        }

        /// <summary>
        /// Broadcasts four record frames, each holding the first 26 sync bytes (25 of 0x94 and one
        /// 0x63); each frame advances the counter.
        /// </summary>
        public void SyncLumComm()
        {
            SendOSRecord(kBROADCAST_ADDR, mSyncBuff, 26);
            SendOSRecord(kBROADCAST_ADDR, mSyncBuff, 26);
            SendOSRecord(kBROADCAST_ADDR, mSyncBuff, 26);
            SendOSRecord(kBROADCAST_ADDR, mSyncBuff, 26);
        }
        /// <summary>
        /// iSize can be at most 248 for the frame to fit XMitBuffer; 26 data bytes make a 33-byte
        /// frame. The frame is built before the connection check, so the counter advances even when
        /// a warning is shown.
        /// </summary>
        public void SendOSRecord(ushort iAddress, byte[] iRecord, byte iSize)
        {
            for (int i = 0; i < iSize; i++)
            {
                XMitBuffer[i + 6] = iRecord[i];
            }
            
            ConstructMsg(iAddress, kOS_RECORD, iSize);


            if (vUsbDmxClass.msgCount > 0)
            {
                ushort bytestoSend = (UInt16)(iSize + kMIN_MSG_SIZE);

                vUsbDmxClass.tx_special(vUsbDmxClass.USBdevice, bytestoSend, XMitBuffer);
            }
            else
            {
                MessageBox.Show("The Usb to DMX cord has been disconnected from your computer.");
            }

        }

       
        
        /// <summary>
        /// The address goes low byte first. A start frame carries counter 0, and the records after
        /// it carry 1, 2 and so on, wrapping after 255. The checksum is the sum mod 256 of every
        /// byte before it.
        /// </summary>
        public void ConstructMsg(UInt16 iAddress, byte iCommand, byte iDataBytes)
        {
            byte ttlBytes;
            byte checkSum = 0x00;

            ttlBytes = (byte)(iDataBytes + kMIN_MSG_SIZE);

            XMitBuffer[0] = (byte)(iAddress & 0xff);
            XMitBuffer[1] = (byte)((iAddress >> 8) & 0xff);
            XMitBuffer[2] = iCommand;
            XMitBuffer[3] = ttlBytes;
            XMitBuffer[4] = 0x00;

            if (iCommand != kOS_RECORD)
                mMsgCnt = 0;

            XMitBuffer[5] = mMsgCnt;
   
            mMsgCnt++;

            for (int i = 0; i < ttlBytes - 1; i++)
            {
                checkSum = (byte)((checkSum + XMitBuffer[i]) & 0xff);
            }

            XMitBuffer[ttlBytes - 1] = checkSum;
        }

        /// <summary>
        /// Sends six data bytes: the id, four bytes from iVer (which needs at least four), and the
        /// flag reduced to 0 or 1. Adding the 7 framing bytes gives the 13 sent.
        /// </summary>
        public void SendStartOSDownload(UInt16 iAddress, byte iLumID, byte[] iVer, byte iEEpromFlag)
        {
            XMitBuffer[6] = iLumID;
            XMitBuffer[7] = iVer[0];            
            XMitBuffer[8] = iVer[1];
            XMitBuffer[9] = iVer[2];
            XMitBuffer[10] = iVer[3];

            if (iEEpromFlag == 0)
                XMitBuffer[11] = 0;
            else
                XMitBuffer[11] = 1; 
            
            
            ConstructMsg(iAddress, kOS_DOWNLOAD, 6);

            ushort dataLen = 13;
            if (vUsbDmxClass.msgCount > 0)
            {
                vUsbDmxClass.tx_special(vUsbDmxClass.USBdevice, dataLen, XMitBuffer);
            }
            else
            {
                MessageBox.Show("The Usb to DMX cord has been disconnected from your computer. Exit the program, re-establish the cord's connection to the computer and try the program again.");
            }
            
        }

        /// <summary>
        /// mRecordLen must be set first; the 275-byte buffer holds the 245 bytes that ValidateFiles
        /// allows. At end of stream count is 0 and nothing is sent.
        /// </summary>
        public void SendFile(BinaryReader binReader, int blkNum)
        {
            int count;
            byte[] byteSend = new byte[275];
            count = binReader.Read(byteSend, 0, mRecordLen);

            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    mChecksum = mChecksum + byteSend[i];
                }

                byteSend[count] = 0x00;
                SendOSRecord(kBROADCAST_ADDR, byteSend, (byte)count);
            }
        }
        
        /// <summary>
        /// The 3-byte EEPROM address goes low byte first, so 0x012345 gives 0x45, 0x23, 0x01.
        /// </summary>
        public void SendEPFile(BinaryReader binReader, int blkNum, int EPaddress)
        {
            int count;

            byte[] byteSend = new byte[275];
            byteSend[0] = (byte)(EPaddress & 0xFF);
            byteSend[1] = (byte)((EPaddress >> 8) & 0xFF);
            byteSend[2] = (byte)((EPaddress >> 16) & 0xFF);

            
            count = binReader.Read(byteSend, 3, mRecordLen);

            if (count > 0)
            {
                for (int i = 0; i < count + 3; i++)
                {
                    mChecksum = mChecksum + byteSend[i];
                }

                byteSend[count + 3] = 0x00;
                SendOSRecord(kBROADCAST_ADDR, byteSend, (byte)(count + 3));
            }

        }

        /// <summary>
        /// Each value goes low byte then high byte after the address, so 10 values make 23 bytes.
        /// These bytes are not added to mChecksum, and any exception is shown in a message box
        /// instead of being thrown.
        /// </summary>
        public void SendCalibParams(Int16[] cal, int recNum, int EPaddress)
        {
            byte[] byteSend = new byte[275];
            byteSend[0] = (byte)(EPaddress & 0xFF);
            byteSend[1] = (byte)((EPaddress >> 8) & 0xFF);
            byteSend[2] = (byte)((EPaddress >> 16) & 0xFF);


            try
            {
                int len;
                int j = 3;
                for (len = 0; len < cal.Length; len++)
                {
                    byteSend[j++] = (byte)(cal[len] & 0xFF);
                    byteSend[j++] = (byte)((cal[len] >> 8) & 0xFF);
                }
                // j is the number of bytes written, all of which are sent.
                SendOSRecord(kBROADCAST_ADDR, byteSend, (byte)(j));
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }

        }

        /// <summary>
        /// Sends only the low 16 bits, high byte first: 0x00011234 gives 0x12, 0x34. The 9 bytes
        /// are 2 data bytes plus 7 framing bytes, sent without checking msgCount.
        /// </summary>
        public void SendDownloadComplete(UInt16 iAddress, UInt32 iChecksum)
        {
          XMitBuffer[7] = (byte)(iChecksum & 0xff);
          XMitBuffer[6] = (byte)((iChecksum >> 8) & 0xff);

            ConstructMsg(iAddress, kDOWNLOAD_COMPLETE, 2);
            
            ushort dataLen = 9;
            vUsbDmxClass.tx_special(vUsbDmxClass.USBdevice, dataLen, XMitBuffer);

        }
    }
}
