/*
 * Finds the name or folder part of a path by scanning back for the last '\' or '/'. It also counts
 * pages in a binary record file by walking that file's layout. getTotalPages reads a 128-byte
 * header, then for each record it reads a 10-byte record header with the slot length and slot
 * count, the slots, and four fixed-size trailing blocks, and it sums the slot counts. Each read
 * goes through ReadBytes into a 255-byte buffer that ClearBuf has just zeroed, and a short count
 * ends the walk.
 */
using System;
using System.IO;

namespace pegasus
{
    public class TelrofenClass
    {
        public int fileCount;
        public bool abortFlag;
        public int current_percent;
        public const int MAX_FILES = 1024;
        public string[] filesList = new string[MAX_FILES];
        public const int MAX_FILE_LEN = 1024;
        public UInt64 update_status;
        public string currentDir;
        public string savedDir;


        /// <summary>
        /// Returns the text after the last separator, e.g. "C:\show\a.bin" gives "a.bin"; when no
        /// separator is found, file stays 0 and the whole path is returned.
        /// </summary>
        public string getFile(string fileFullPath)
        {
            int i;
            char[] fullPath;
            string fileName;
            int length = fileFullPath.Length;
            int file = 0;


            fullPath = fileFullPath.ToCharArray();

            for (i = length - 1; i > 0; i--)
            {
                if (fullPath[i] == '\\' || fullPath[i] == '/')
                {
                    file = i + 1;
                    break;
                }
            }

            fileName = fileFullPath.Substring(file);
            return fileName;
        }

        /// <summary>
        /// Returns the text before the last separator, without the separator itself, e.g.
        /// "C:\show\a.bin" gives "C:\show"; when no separator is found, the result is Substring(0,
        /// 0).
        /// </summary>
        public string getDirectory(string fileFullPath)
        {
            int i;
            char[] fullPath;
            string fileName;
            int length = fileFullPath.Length;
            int file = 0;

            fullPath = fileFullPath.ToCharArray();

            for (i = length - 1; i > 0; i--)
            {
                if (fullPath[i] == '\\' || fullPath[i] == '/')
                {
                    file = i;
                    break;
                }
            }

            fileName = fileFullPath.Substring(0, file);
            return fileName;


        }

        /// <summary>
        /// Zeroes the first len bytes so that bytes past a short read hold no data from an earlier
        /// read; len must not exceed buf.Length.
        /// </summary>
        public static void ClearBuf(ref byte[] buf, int len)
        {
            for (int i = 0; i < len; i++)
            {
                buf[i] = 0;
            }
        }

        /// <summary>
        /// At end of stream ReadByte throws EndOfStreamException, which is caught here, so a short
        /// file gives a count below len instead of an exception; callers compare the count with
        /// len.
        /// </summary>
        public int ReadBytes(BinaryReader br, ref byte[] buf, int len)
        {
            int count = 0;

            try
            {
                for (count = 0; count < len; count++)
                {
                    buf[count] = br.ReadByte();
                }
                return count;
            }
            catch(Exception)
            {
                return count;
            }
        }


        public int getTotalPages(string fileName)
        {
            byte[] header = new byte[128];
            int totalRecords;
            int totalPages = 0;

            int num_recs;
            int recNum;
            int i;


            UInt32 recordLen;
            UInt32 numSlots;
            byte len;
            byte[] slotBuf = new byte[255];
            byte[] cslots = new byte[255];
            FileStream fs = null;


            try
            {
                fs = new FileStream(fileName, FileMode.Open);
                BinaryReader br = new BinaryReader(fs);

                //Read the header
                for (i = 0; i < 128; i++)
                {
                    header[i] = br.ReadByte();
                }
               

                // The record count is little-endian in the first two header bytes: header[0] =
                // 0x05 and header[1] = 0x01 give 0x0105 = 261.
                num_recs = (header[1] << 8) + header[0];


                for (recNum = num_recs; recNum > 0; recNum--)
                {

                    ClearBuf(ref slotBuf, 255);
                    len = 10;
                    //read record data and count the no of bytes in it
                    if (ReadBytes(br, ref slotBuf, len) != len)
                    {
                        break;
                    }
                    // Byte 5 of the record header is the slot data length, and each slot takes
                    // that many bytes plus 8.
                    recordLen = slotBuf[5];

                    // len is a byte and slotBuf holds 255 bytes, so recordLen 247 (255) passes
                    // while 248 ends the count with the pages summed so far.
                    if (recordLen + 8 > 255)
                    {
                        fs.Close();
                        return totalPages;
                    }
                     
                    Array.Copy(slotBuf, 8, cslots, 0, 2);
                    numSlots = (UInt32)RdmClass.ConvertBytes2Int(cslots);

                    // The slot count is added before the slots are read, so a file that ends
                    // inside the slots still adds this record's full count.
                    totalPages = totalPages + (int)numSlots;

                    //read the slots
                    for (i = 0; i < numSlots; i++)
                    {
                        ClearBuf(ref slotBuf, 255);
                        len = (byte)(recordLen + 8);
                        //read record data and count the no of bytes in it
                        if (ReadBytes(br, ref slotBuf, len) != len)
                        {
                            break;
                        }
                    }


                    // A 10-byte block and three 8-byte blocks follow the slots; they are read only
                    // to move the stream forward, and a short read of any of them ends the record
                    // loop.
                    ClearBuf(ref slotBuf, 255);
                    len = 10;
                    //read record data and count the no of bytes in it
                    if (ReadBytes(br, ref slotBuf, len) != len)
                    {
                        break;
                    }

                    //Read the HTP
                    ClearBuf(ref slotBuf, 255);
                    len = 8;
                    //read record data and count the no of bytes in it
                    if (ReadBytes(br, ref slotBuf, len) != len)
                    {
                        break;
                    }

                    //Read the timestamp 
                    ClearBuf(ref slotBuf, 255);
                    len = 8;
                     //read record data and count the no of bytes in it
                    if (ReadBytes(br, ref slotBuf, len) != len)
                    {
                            break;
                    }
        

                    //Read the frame info
                    ClearBuf(ref slotBuf, 255);
                    len = 8;

                    if (ReadBytes(br, ref slotBuf, len) != len)
                    {
                        break;
                    }
                  
                }
                fs.Close();
            }
            catch (Exception)
            {
                // A short or unreadable file still has its stream closed.
                if (fs != null)
                    fs.Close();
            }

            // The result is 0 if the file can't be opened or its header is short; otherwise it is
            // the sum of the slot counts of the records reached.
            return totalPages;

        }
    }
}
