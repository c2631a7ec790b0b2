/*
 * Reads a binary file header, checks its counts, and sends its records to fixtures as framed
 * messages over vUsbDmxClass. Every send method writes its payload into the shared XMitBuffer from
 * byte 6, then calls ConstructMsg, which fills the header bytes and a checksum that covers the
 * payload, so the payload must be in place first. The highSpeed flag chooses the high- or
 * low-speed transmit call. SendFile adds every byte it reads to mChecksum, which no method here
 * clears, and SendDownloadComplete sends a checksum value given by the caller.
 */
using System.IO.Ports;
using System.Windows.Forms;
using System.Text;
using System.Windows;
using System.IO;

namespace pegasus
{
		public class VariliteClass
		{
	      
			private const int kMAX_LUM_ID = 49;
			private const int kMAX_NUM_LUM_IDS = 20;
			private const int kMAX_RECORDLEN = 255;
			private const int kMAX_NUM_RECORDS = 65535;
			private const int kMAX_BYTES_PER_MSG= 255;
			private const byte kMIN_MSG_SIZE = 7;
			private const int kMAX_CMD_DATA_SIZE = 248;
			private const int kMAX_STR_LEN = 12;
			private const byte kOS_DOWNLOAD = 1;
			private const byte kOS_RECORD = 2;
			private const byte kHARD_RESET = 3;
			private const byte kRTRN_LUM_INFO = 4;
			private const byte kDOWNLOAD_COMPLETE = 5;
			private const int kMAX_NUM_FILES = 128;
		 
			public byte mNumLumIds;
			public byte[] dateArray = new byte[5];
			public byte[] mLumId = new byte[kMAX_NUM_LUM_IDS];
			public string mLumIdStr;
			public int mNumRecords;
			private int mRecordLen;
			public byte mEEpromFlag;
			public uint mChecksum;
			public ushort kBROADCAST_ADDR = 0xFFFF;
			byte[] mSyncBuff = new byte[kMAX_RECORDLEN];
			public BinaryReader binReader;
			public int binLumId;
			public int binAddress ;
			public bool appCode = true;
			public bool highSpeed = true;
	   public string[] fileArray = new string[kMAX_NUM_FILES] ;
		public int fileindex;
		public string currentDir;
		public string savedDir;
		
		
		// Create a new VariliteClass

		public VariliteClass ()
		{
			// SyncLumComm sends only the first 26 bytes, which are 25 bytes of 0x94 and then one
			// 0x63.
			for (int i = 0; i <= 24; i++) {
				mSyncBuff [i] = 0x94;
			}
			for (int i = 25; i <= 49; i++) {
				mSyncBuff [i] = 0x63;
			}
            
		}
		/// <summary>
		/// 255 bytes, so a payload plus the 7 framing bytes must fit in it.
		/// </summary>
		public byte[] XMitBuffer = new byte[kMAX_BYTES_PER_MSG];

		/// <summary>
		/// Opens the file, reads its header into the fields, then range-checks them. Returns false
		/// if any count is zero or over its limit, or the file is empty.
		/// </summary>
		public bool ValidateFiles(string iFileInfo)
		{
			BinaryReader br;
			FileStream fs =File.Open(iFileInfo,FileMode.Open,FileAccess.Read);
			br= new BinaryReader(fs);
			// Reset so that an empty file, where ReadHeader reads nothing, fails the count check
			// rather than keeping an earlier file's value.
			mNumLumIds = 0;
			try
			{
				ReadHeader(br);
			}
			finally
			{
				br.Close();
			}
			if(mNumLumIds> kMAX_NUM_LUM_IDS || mNumLumIds<=0)
				return false;
			if(mNumRecords > kMAX_NUM_RECORDS || mNumRecords<=0)
				return false;
			// SendFile sends the record length plus 3 bytes, which must fit one message's data.
			if(mRecordLen + 3 > kMAX_CMD_DATA_SIZE || mRecordLen<=0)
				return false;
			return true;
		}

		/// <summary>
		/// Scans back from the end, stopping before index 0, for the last '\' or '/', and returns
		/// what follows it. "a/b.bin" gives "b.bin"; with no separator, or one only at index 0, the
		/// whole string is returned.
		/// </summary>
		public string getFile(string fileFullPath)
		{
			char[] fullPath;
			int  fullPathLen = fileFullPath.Length;
			int TempIndex=0;
			fullPath = fileFullPath.ToCharArray();
			int i;
			for (i = fullPathLen-1; i > 0; i--) 
			{
				if(fullPath[i] == '\\' ||fullPath[i] == '/')
				{
					TempIndex = i+1;
					break;
				}
			}
			string fileName = fileFullPath.Substring(TempIndex);
			return fileName;
		}

		/// <summary>
		/// Uses the same scan and returns the text before the last separator, or an empty string if
		/// there is none. "a/b.bin" gives "a".
		/// </summary>
		public string getDirectory(string fileFullPath)
		{
			char[] fullPath;
			int  fullPathLen = fileFullPath.Length;
			int TempIndex=0;
			fullPath = fileFullPath.ToCharArray();
			int i;
			for (i = fullPathLen-1; i > 0; i--) 
			{
				if(fullPath[i] == '\\' ||fullPath[i] == '/')
				{
					TempIndex = i;
					break;
				}
			}
			string fileName = fileFullPath.Substring(0,TempIndex);
			return fileName;
		}

	   /// <summary>
	   /// The layout is 4 date bytes, a count byte, that many id bytes, a 12-byte id string cut at
	   /// its first zero, two-byte big-endian record count and record length, then a flag byte. The
	   /// bytes 0x01 0x2C give 300. At end of stream nothing is read.
	   /// </summary>
	   public void ReadHeader(BinaryReader binReader)
		{ 
			StringBuilder strBuilder = new StringBuilder("",kMAX_STR_LEN);
		    byte[] tempStr = new byte[kMAX_STR_LEN];
		    if(binReader.PeekChar()!= -1)
			{
				dateArray = binReader.ReadBytes(4);
				mNumLumIds = binReader.ReadByte();
				mLumId = binReader.ReadBytes(mNumLumIds);
				tempStr =binReader.ReadBytes(kMAX_STR_LEN);
				for(int j=0;j<kMAX_STR_LEN;j++)
				{
					if(tempStr[j] == 0)
						break;
					strBuilder.Append((char)tempStr[j]);
				}
			    mLumIdStr= strBuilder.ToString();
			    mNumRecords = (binReader.ReadByte() << 8);
				mNumRecords += binReader.ReadByte();
				mRecordLen =  (binReader.ReadByte() << 8);
				mRecordLen += binReader.ReadByte();
				mEEpromFlag = binReader.ReadByte();
			}
		}


		// Send Data for sync

		public void SyncLumComm()
		{
			SendOSRecord(kBROADCAST_ADDR,mSyncBuff,26);
			SendOSRecord(kBROADCAST_ADDR,mSyncBuff,26);
			SendOSRecord(kBROADCAST_ADDR,mSyncBuff,26);
			SendOSRecord(kBROADCAST_ADDR,mSyncBuff,26);						   
		}
		
		/// <summary>
		/// A 26-byte record goes out as a 33-byte message.
		/// </summary>
		public void SendOSRecord(ushort iAddress, byte[] iRecord, byte iSize)
		{
			int i;
			for(i=0; i<iSize; i++)
			{
				XMitBuffer[i+6] = iRecord[i];
			}
			ConstructMsg(iAddress,kOS_RECORD, iSize);
			ushort xmits = (ushort)(iSize+kMIN_MSG_SIZE);
			if(highSpeed)
				vUsbDmxClass.tx_special_highspeed(vUsbDmxClass.USBdevice,xmits,XMitBuffer);
			else
				vUsbDmxClass.tx_special_lowspeed(vUsbDmxClass.USBdevice,xmits,XMitBuffer);
		}
		/// <summary>
		/// The address is written low byte first, followed by the command and total size. The
		/// checksum is the wrapping byte sum of every earlier byte. For 6 data bytes the size is
		/// 13, bytes 0–11 are summed, and the sum is stored at index 12.
		/// </summary>
		public void ConstructMsg(ushort iAddress, byte iCommand, byte iDataBytes)
		{
			byte tempSize,cksum = 0;
			 tempSize = (byte)(iDataBytes+kMIN_MSG_SIZE);
			XMitBuffer[0] = (byte) (iAddress & 0xFF);
			XMitBuffer[1] = (byte) ((iAddress >> 8) & 0xFF);
			XMitBuffer[2] = iCommand;
			XMitBuffer[3] = tempSize;
			XMitBuffer[4] = 0;
			XMitBuffer[5] = 0;
			
			for(int i=0;i<(tempSize-1);i++)
				cksum+=XMitBuffer[i];
			
			XMitBuffer[tempSize-1] = cksum;
		}

		// cons't in OS download cmd
		
		public void SendStartOSDownload(ushort iAddress, byte iLumID, byte[] iVer,
			byte iEEpromFlag)
		{
			// iVer needs at least 4 bytes. Six data bytes make a 13-byte message.
			XMitBuffer[6] = iLumID;
			XMitBuffer[7] = iVer[0];
			XMitBuffer[8] = iVer[1];
			XMitBuffer[9] = iVer[2];
			XMitBuffer[10] = iVer[3];
			XMitBuffer[11] = iEEpromFlag;
			
			ConstructMsg(iAddress, kOS_DOWNLOAD, 6);
			ushort xmits =13;
			if(highSpeed)
				vUsbDmxClass.tx_special_highspeed(vUsbDmxClass.USBdevice,xmits,XMitBuffer);
			else
				vUsbDmxClass.tx_special_lowspeed(vUsbDmxClass.USBdevice,xmits,XMitBuffer);
		}

		public void SendFile(BinaryReader binReader, int blkNum)
		{
			int i;
			byte[] xbuff = new byte[275];

			// Reads up to the record length plus 3 bytes. At end of stream, where Read returns 0,
			// nothing is added or sent.
			int xmit = binReader.Read(xbuff ,0,mRecordLen+3);
			if (xmit > 0) {
			for (i = 0; i < xmit; i++) {
			mChecksum += xbuff [i];
			}
			xbuff[i] = 0;
				SendOSRecord (kBROADCAST_ADDR, xbuff, (byte)xmit);
			}
		}

		//cons't in download done cmd
 
		public void SendDownloadComplete(ushort iAddress, uint iChecksum)
		{
			// Only the low 16 bits are sent, high byte first. 0x12345 sends 0x23 and then 0x45 in
			// a 9-byte message.
			XMitBuffer[7] = (byte)(iChecksum & 0xFF);
			XMitBuffer[6] = (byte)((iChecksum >> 8) & 0xFF);
			
			ConstructMsg(iAddress, kDOWNLOAD_COMPLETE, 2);
			ushort xmits =9;
			if(highSpeed)
				vUsbDmxClass.tx_special_highspeed(vUsbDmxClass.USBdevice, xmits, XMitBuffer);
			else
				vUsbDmxClass.tx_special_lowspeed(vUsbDmxClass.USBdevice,xmits,XMitBuffer);
		}
	}

}
