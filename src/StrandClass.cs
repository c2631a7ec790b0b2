/*
 * Frames and sends LumEngine firmware-download messages, handing each finished frame to
 * vUsbDmxClass.tx_special. ValidateFiles opens a firmware file and runs ReadHeader to fill the
 * header fields, then range-checks them. SendFile and SendEPFile read one record at a time from a
 * BinaryReader and add its bytes to the running mChecksum; SendDownloadComplete later sends that
 * checksum. Every sender shares XMitBuffer. Each writes its payload from offset 6 first, and only
 * then calls ConstructMsg, which fills the header and checksum around it. mMsgCnt numbers the
 * record frames in sequence, and any other command resets it.
 */
using System;
using System.IO;
using System.Text;

namespace pegasus
{
    // This class contains all the high-level functions of the LumEngine
    // comm protocol.
    public class StrandClass
	{
        private const int kMAX_LUM_ID = 512;
        private const int kMAX_NUM_LUM_IDS = 20;
        public ushort kBROADCAST_ADDR = 0xFFFF;
        private const int kMAX_RECORDLEN = 255;
        private const int kMAX_NUM_RECORDS = 65535;
        private const int kMAX_BYTES_PER_MSG = 255;
        /// <summary>
        /// Seven framing bytes per message: six header bytes ahead of the payload and one checksum
        /// byte after it.
        /// </summary>
        private const byte kMIN_MSG_SIZE = 7;
        // msg formats
        private const byte kOS_DOWNLOAD = 0x01;
        private const byte kOS_RECORD = 0x02;
        private const byte kHARD_RESET = 0x03;
        private const byte kRTRN_LUM_INFO = 0x04;
        private const byte kDOWNLOAD_COMPLETE = 0x05;
        /// <summary>
        /// 248 data bytes plus the 7 framing bytes make 255, the size of XMitBuffer.
        /// </summary>
        private const int kMAX_CMD_DATA_SIZE = 248;
        private const int kMAX_STR_LEN = 12;
        private const int kMAX_NUM_FILES_NEW = 64;
        private const int kMAX_NUM_CFG_FILES = 128;
        public byte mLumId;
        public byte mNumLumIds;
        public string mLumIdStr;
        public int mNumRecords;
        /// <summary>
        /// Sequence byte stamped into each frame; being a byte, it wraps from 255 to 0.
        /// </summary>
        public byte mMsgCnt;
        private int mRecordLen;
        public byte mEEpromFlag;
        /// <summary>
        /// Running byte sum of the record data sent by SendFile and SendEPFile; nothing in this
        /// class resets it.
        /// </summary>
        public uint mChecksum;
        public byte[] dateArray = new byte[5];
        /// <summary>
        /// The constructor puts 25 bytes of 0x94 and then 25 of 0x63 here; the rest stays zero.
        /// </summary>
        private byte[] mSyncBuff = new byte[kMAX_BYTES_PER_MSG];
        /// <summary>
        /// Frame assembly area shared by every send method, so only one frame can be built at a
        /// time.
        /// </summary>
        public byte[] XMitBuffer = new byte[kMAX_BYTES_PER_MSG];
		// handle to files and independent directories for each firmware
        public string currentDir;
        public string savedDir;
        public int cfgCount;
        // individual binary files for installer
        public BinaryReader binReader;
        public int MAX_NUM_FILES = 64;
        public int MAX_NUM_CFG_FILES = 128;
        public StrandCfgFileData[] strandCfgData = new StrandCfgFileData[64];
        public string[] fileList = new string[128];
        public byte[] bufnew = new byte[513];
        public char[] product = new char[64];
        // keeps track of the appCode firmware
        // or the null code: true if appCode, false if null code.
        public bool appCode = true;
        public int binLumId;
        public int binAddress;
        public int fileindex;

        public StrandClass()
        {
            // SyncLumComm sends only the first 26 bytes, so each sync frame carries 25 bytes of
            // 0x94 followed by one 0x63.
            for (int i = 0; i < 25; i++)
            {
                mSyncBuff[i] = 0x94;
            }
            for (int i = 25; i < 50; i++)
            {
                mSyncBuff[i] = 0x63;
            }
        }

        public bool ValidateFiles(string iFileInfo)
        {
            BinaryReader binReader;

            binReader = new BinaryReader(File.Open(iFileInfo,
                                         FileMode.Open, FileAccess.Read));

            // An empty file reads no header, so it must not pass on the previous file's fields.
            mNumLumIds = 0;
            // The finally closes the file even if ReadHeader throws, for example when a short file
            // ends partway through the header.
            try
            {
                ReadHeader(binReader);
            }
            finally
            {
                binReader.Close();
            }

            // check if pieces of info valid
            if(mNumLumIds > kMAX_NUM_LUM_IDS || mNumLumIds == 0)
                return false;
            // Example: a header with mNumRecords 0 or mNumLumIds 21 makes the method return false.
            if(mNumRecords > kMAX_NUM_RECORDS || mNumRecords == 0)
                return false;
            // A record, with the 3-byte EEPROM address SendEPFile puts before it, must fit the
            // data bytes of one message.
            if(mRecordLen + 3 > kMAX_CMD_DATA_SIZE || mRecordLen == 0)
                return false;

            // Example: mRecordLen 245 passes because 245 + 3 = 248, while 246 fails.
            return true;
        }


        /// <summary>
        /// Header layout is 22 bytes: 4 date bytes, the lum id count, the lum id, a 12-byte
        /// zero-padded string, a 2-byte record count, a 2-byte record length and the EEPROM flag.
        /// </summary>
        public void ReadHeader(BinaryReader binReader)
        {
            StringBuilder tempString = new StringBuilder("", kMAX_STR_LEN);
            byte[] bufNow = new byte[kMAX_STR_LEN];

            // An empty file leaves every header field unchanged.
            if (binReader.PeekChar() != -1)
            {
                dateArray = binReader.ReadBytes(4);
                mNumLumIds = binReader.ReadByte();

                mLumId = binReader.ReadByte();


                bufNow = binReader.ReadBytes(kMAX_STR_LEN);
                // The string ends at the first zero byte, or after all 12 bytes if none is zero.
                for (int i = 0; i < kMAX_STR_LEN; i++)
                {
                    if (bufNow[i] == 0)
                        break;
                    tempString.Append((char) bufNow[i]);
                }
                mLumIdStr = tempString.ToString();


                // Both 16-bit fields are read high byte first; bytes 0x01 0x02 give 258.
                mNumRecords = binReader.ReadByte() << 8;
                mNumRecords += binReader.ReadByte();

                mRecordLen = binReader.ReadByte() << 8;
                mRecordLen += binReader.ReadByte();

                
                mEEpromFlag = binReader.ReadByte();
            }
        }

        /// <summary>
        /// Sets up the header fields in memory for a single lum id, with a record length of 64
        /// bytes; mNumRecords is left as it was.
        /// </summary>
        public void CreateHeader(int mon, int day, int yr, int lumId)
        {
            StringBuilder tempString = new StringBuilder("", kMAX_STR_LEN);


            dateArray[0] = (byte) mon;
            dateArray[1] = (byte) day;
            dateArray[2] = (byte) yr;

            mNumLumIds = 1;

            mLumId = (byte) lumId;

            mRecordLen = kMAX_NUM_FILES_NEW;

            // for EEP
            mEEpromFlag = 0x01;

        }

        /// <summary>
        /// The binReader argument is not read; the date bytes are fixed values instead of
        /// parameters.
        /// </summary>
        public void CreateHeader(BinaryReader binReader, int lumId)
        {
            StringBuilder tempString = new StringBuilder("", kMAX_STR_LEN);


            dateArray[0] = 7;
            dateArray[1] = 12;
            dateArray[2] = 10;

            mNumLumIds = 1;

            mLumId = (byte)lumId;

            // this argument isn't sent since the eeprom controls
			// block size transfer
            mRecordLen = kMAX_NUM_FILES_NEW;

            mEEpromFlag = 0x01;

        }

        // This will attempt to sync up the LumEngine spi communication.
        public void SyncLumComm()
        {
            // Each call is a record frame, so mMsgCnt is not reset and goes up by one for each of
            // the four frames.
            SendOSRecord(kBROADCAST_ADDR, mSyncBuff, 26);
            // double check
            SendOSRecord(kBROADCAST_ADDR, mSyncBuff, 26);
            SendOSRecord(kBROADCAST_ADDR, mSyncBuff, 26);
            SendOSRecord(kBROADCAST_ADDR, mSyncBuff, 26);
        }

        public void SendOSRecord(ushort iAddress, byte[] iRecord, byte iSize)
        {
            // The payload must be in place before ConstructMsg runs, because the checksum is
            // computed over these bytes.
            for(int i = 0; i < iSize; i++)
                XMitBuffer[i+6] = iRecord[i];


            ConstructMsg(iAddress, kOS_RECORD, iSize);

            ushort lengthToApp;
            // The wire length is the payload plus 7 framing bytes, e.g. 26 + 7 = 33 for a sync
            // frame.
            lengthToApp = (ushort) (iSize + kMIN_MSG_SIZE);

            vUsbDmxClass.tx_special(vUsbDmxClass.USBdevice,
                                    lengthToApp, XMitBuffer);
        }


        public void ConstructMsg(ushort iAddress, byte iCommand, byte iDataBytes)
        {
            byte totalSize;
            byte tempChkSum = 0;

            totalSize = (byte) (iDataBytes + kMIN_MSG_SIZE);

            // construct first 6 bytes of header
            XMitBuffer[0] = (byte) (iAddress & 0xff);
            XMitBuffer[1] = (byte) ((iAddress >> 8) & 0xff);
            XMitBuffer[2] = iCommand;
            XMitBuffer[3] = totalSize;
            XMitBuffer[4] = 0x00;
             
            // all but the record command reset the message count
            if(iCommand != kOS_RECORD)
                mMsgCnt = 0;
            XMitBuffer[5] = mMsgCnt;
            mMsgCnt++;

            // Sums every byte before the checksum slot, modulo 256. Example: 2 data bytes give
            // totalSize 9, so bytes 0 to 7 are summed and the result goes into byte 8.
            for (int i=0; i<(totalSize-1); i++)
                tempChkSum += XMitBuffer[i];
            // checksum kept to a single byte
            XMitBuffer[totalSize - 1] =  (byte)tempChkSum;
        }
 
        public void SendStartOSDownload(ushort iAddress, byte iLumID,
                                        byte[] iVer, byte iEEpromFlag)
        {
            XMitBuffer[6] = iLumID;

            XMitBuffer[7] = iVer[0];

            XMitBuffer[8] = iVer[1];

            XMitBuffer[9] = iVer[2];

            XMitBuffer[10] = iVer[3];

            // Any nonzero flag is sent as 1.
            if (iEEpromFlag == 0)
                XMitBuffer[11] = 0x00;
            else
                XMitBuffer[11] = 0x01;

            ConstructMsg(iAddress, kOS_DOWNLOAD, 6);
            // 13 is the 6 payload bytes plus 7 framing bytes.
            ushort lengthToApp = 13;
            
            // ConstructMsg has already reset and advanced mMsgCnt, even when the frame is not sent
            // here.
            if (vUsbDmxClass.msgCount > 0) {
                vUsbDmxClass.tx_special(vUsbDmxClass.USBdevice,
                        lengthToApp, XMitBuffer);
            }
            else {
                System.Windows.Forms.MessageBox.Show(
                        "The Usb to DMX cord has been disconnected from your computer. Exit the program, re-establish the cord's connection to the computer and try the program again.");
            }
        }

        public void SendFile(BinaryReader binReader, int blkNum)
        {
            int lengthRead;
			byte[] bufTemp = new byte[kMAX_RECORDLEN + 20];
			
            // A short read at the end of the file sends a shorter final record; when nothing is
            // read, no frame is sent.
            lengthRead = binReader.Read(bufTemp, 0, mRecordLen);
            if (lengthRead > 0)
            {
                for (int i = 0; i < lengthRead; i++)
                    mChecksum += bufTemp[i];
                bufTemp[lengthRead] = 0x0;
                SendOSRecord(kBROADCAST_ADDR, bufTemp, (byte) lengthRead);
                

            }
        }

		// sends the r/w address of the eeprom data with each record
        public void SendEPFile(BinaryReader binReader, int blkNum, 
                               int EPaddress)
        {
            int lengthRead;
            byte[] bufTemp = new byte[kMAX_RECORDLEN + 20];

            // The 3-byte EEPROM address goes low byte first; 0x012345 gives 0x45, 0x23, 0x01.
            bufTemp[0] = (byte)((EPaddress) & 0xff);
            bufTemp[1] = (byte)((EPaddress >> 8) & 0xff);
            bufTemp[2] = (byte)((EPaddress >> 16) & 0xff);

            lengthRead = binReader.Read(bufTemp, 3, mRecordLen);
            if (lengthRead > 0)
            {
                // The checksum also includes the three address bytes, not just the file data.
                for (int i = 0; i < (lengthRead + 3); i++)
                    mChecksum += bufTemp[i];
                bufTemp[lengthRead + 3] = 0x00;
                SendOSRecord(kBROADCAST_ADDR, bufTemp, (byte) (lengthRead + 3));
            }
        }

		// Sends calibration values after the eeprom address
        // Two bytes per value, low byte first
        public void SendCalibParams(short[] cal, int recNum, int EPaddress)
        {
            // 275 bytes holds 3 address bytes plus 136 two-byte values; more values throw an index
            // exception, which the catch shows in a message box.
            byte[] bufTemp = new byte[kMAX_RECORDLEN + 20];

            bufTemp[0] = (byte)((EPaddress) & 0xff);
            bufTemp[1] = (byte)((EPaddress >> 8) & 0xff);
            bufTemp[2] = (byte)((EPaddress >> 16) & 0xff);

            try
            {
                int j;
                int lenFile = 3;
                for (j = 0; j < cal.Length; j++)
                {
                    bufTemp[lenFile++] = (byte)(cal[j] & 0xff);
                    bufTemp[lenFile++] = (byte)((cal[j] >> 8) & 0xff);
                }
                // lenFile ends one past the last written byte, so n values give a length of 2n+3.
                SendOSRecord(kBROADCAST_ADDR, bufTemp, (byte)lenFile);
            }
            catch (Exception e1)
            {
                System.Windows.Forms.MessageBox.Show(e1.Message);
            }
        }

        public void SendDownloadComplete(ushort iAddress, uint iChecksum)
        {
            // Only the low 16 bits are sent, high byte first at offset 6, which is the reverse of
            // the address order. Example: 0x0001ABCD sends 0xAB, then 0xCD.
            XMitBuffer[7] = (byte) (iChecksum & 0xff);
            XMitBuffer[6] = (byte) ((iChecksum >> 8) & 0xff);

            ConstructMsg(iAddress, kDOWNLOAD_COMPLETE, 2);
            // 9 is the 2 checksum bytes plus 7 framing bytes.
            ushort lengthToApp = 9;
            vUsbDmxClass.tx_special(vUsbDmxClass.USBdevice,
                                    lengthToApp, XMitBuffer);
        }


    }
}
