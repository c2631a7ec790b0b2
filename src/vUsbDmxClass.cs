using System.Runtime.InteropServices;
using System.Windows.Forms;



namespace pegasus
{
    //FLAGS vusbdmx_tx()
    class vUsbDmxClass
    {
        static string msg;

        public static ushort VUSBDMX_DLL_VERSION       = 0x0402;
        static ushort ptimestamp=0;
        public static uint     USBdevice     = 0;
        public const byte  VUSBDMX_BULK_CONFIG_DELAY     = (1 << 0);  // take in account the fsh config to wait a delay before tx
        public const byte  VUSBDMX_BULK_CONFIG_BLOCK     = (1 << 1);  // block the instruction during tx
        public const byte  VUSBDMX_BULK_CONFIG_RX        = (1 << 2);  // read data after
        public const byte  VUSBDMX_BULK_CONFIG_NORETX    = (1 << 3);  // if tx doesn't succeded, no tentative to retry
        public const byte  VUSBDMX_BULK_CONFIG_SPEED     = (1 << 7);  // tx couple break break-high high low low. This flags doesn't work on 1.00

        //FLAGS vusbdmx_rx_xxx
        public const byte  VUSBDMX_BULK_STATUS_OK             = (0 << 0);  // tx with success
        public const byte  VUSBDMX_BULK_STATUS_TIMEOUT        = (1 << 0);  // smt during tx
        public const byte  VUSBDMX_BULK_STATUS_TX_START_FAILED= (1 << 1);  // error at the begining of tx
        public const byte  VUSBDMX_BULK_STATUS_UNIVERSE_WRONG = 3;  // rx the wrong universe requested
        public const byte  VUSBDMX_BULK_STATUS_RX_OLD_FRAME      = (1 << 4);  // timestamp from same USB packet (<1Mz)(oldest data)
        public const byte  VUSBDMX_BULK_STATUS_RX_TIMEOUT     = (1 << 5);  // received frame on time (static)
        public const byte  VUSBDMX_BULK_STATUS_RX_NO_BREAK    = (1 << 6);  // break missing
        public const byte  VUSBDMX_BULK_STATUS_RX_FRAMEERROR  = (1 << 7);  // frame error

        //ID LED within Global system, except for this ID
        public const byte  VUSBDMX_ID_LED_USB     = 0xFF;
        public const byte  VUSBDMX_ID_LED_USB_RX  = 0xFE;


        //call this function in the begining and specific function (check the number on the buffer)
        [DllImport("VUSBDMX.dll")]
        public static extern bool vusbdmx_application_device(uint h, 
                                [MarshalAs ( UnmanagedType.LPArray )]  byte [] buf, ushort size);

        //return version of the dll.
        //homework, check that version is what you want and code correctly FLAGS
        [DllImport("VUSBDMX.dll")]
        public static extern ushort vusbdmx_version();

        //call this function before to start transaction, h is used for next commands
        [DllImport("VUSBDMX.dll")]
        public static extern bool vusbdmx_open(uint device, ref uint h);

        //call this function at the end of the transaction, to release the device
        [DllImport("VUSBDMX.dll")]
        public static extern bool vusbdmx_close(uint h);

        [DllImport("VUSBDMX.dll")]
        //return the PID. PID is PERD_VUSB_ID0 if rodin1 and other if rodin2
        public static extern bool vusbdmx_device_id(uint h, ref uint pid);

        //return true if the device is a rodin1 address=0
        [DllImport("VUSBDMX.dll")]
        public static extern bool vusbdmx_is_rodin1(uint h);

        //buffer should minimum STRING_SIZE char [STRING_SIZE], ended by \0
        [DllImport("VUSBDMX.dll")]
        public static extern bool vusbdmx_product_get(uint h, [MarshalAs ( UnmanagedType.LPArray , SizeConst =64)]  
                                        char [] buff, ushort size);

        //return Serial Number written in FLASH , do not used anymore
        [DllImport("VUSBDMX.dll")]
        public static extern bool vusbdmx_serial_number_get(uint h, [MarshalAs ( UnmanagedType.LPArray )]  
                                        byte [] buff, uint size);

        //return the version of the device (Rodin 1 or Rodin 2)
        [DllImport("VUSBDMX.dll")]
        public static extern bool vusbdmx_device_version(uint h, ref uint pversion);

        //data are sent with the universe asked (universe < number of universe of the dongle)
        //minimum of slots short is 22, even if requested on less good timing!!!!
        //
        //Please refer to the different flags that you can use in ducomentation !!
        //
        //time = [0..5]s
        //time_break = [0..5]s
        //time_mab = [0..5]s
        //(break+mbb = time mark)
        //it could be 0, so driver uses default timing.
        //IF time = 0, driver add internaly 5µs to calculate the mark because it must be more than 1MBRK 
        //IF time_break = 0, driver uses 100µs-888.8ns-(5µs)not to break Mark.it must be more than 92µs breaktime, the driver is building internaly a break time around 95µs
        //IF time_mab = 0, driver uses 12µs-888.8ns
        //IF time_mab = time - time_break
        [DllImport("VUSBDMX.dll", SetLastError = true)]
        public static extern bool vusbdmx_tx(uint h, byte universe, ushort slots, 
														[MarshalAs ( UnmanagedType.LPArray )]  byte [] buffer, 
														byte config, float time, float time_break,
														float time_mab, out ushort ptimestamp, ref byte pstatus);
														
		//##################################################################
		//Please refer to the different flags that you can use in ducomentation !!
		[DllImport("VUSBDMX.dll")]
        public static extern bool vusbdmx_rx(uint h, byte universe ,ushort slots_set, 
														[MarshalAs ( UnmanagedType.LPArray )]  byte [] buffer, 
														float timeout, float timeout_rx, ref ushort pslots_get,
														out ushort ptimestamp, ref byte pstat);
		//##################################################################                                               

		//##################################################################
		//Please refer to the different flags that you can use in ducomentation !!
        //write ID lED
        [DllImport("VUSBDMX.dll")]
        public static extern bool vusbdmx_id_led_set(uint h, byte id);

        //read ID lED
        [DllImport("VUSBDMX.dll")]
        public static extern bool vusbdmx_id_led_get(uint h, ref byte id);
		//##################################################################

        public static bool VUSBDMX_DLL_VERSION_CHECK()
        {

            if (vUsbDmxClass.vusbdmx_version() >= (vUsbDmxClass.VUSBDMX_DLL_VERSION))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends one ordinary DMX frame on universe 0 and returns silently when slots is over 513
        /// (start code plus 512 slots), so oversized calls send nothing and show no error.
        /// </summary>
        public static void tx_dmx(uint h, ushort slots, byte[] buffer)
        {
            byte pstatus = 0;

            if (slots > 513)
            {
                return;
            }

            // Times are in seconds: 0.1 s total, 200 µs break and 20 µs mark-after-break, blocking
            // until the transfer ends.
            if (false == vusbdmx_tx(h, 0, slots, buffer, VUSBDMX_BULK_CONFIG_BLOCK, 0.1f, 0.0002f, 0.00002f, out ptimestamp, ref pstatus))
            {
                MessageBox.Show("ERROR: vusbdmx_tx() error");
                return;
            }

            // A status other than OK is reported separately, because the call can return true and
            // still flag a timeout or start failure.
            if (pstatus != vUsbDmxClass.VUSBDMX_BULK_STATUS_OK)
            {
                msg = string.Format("ERROR:  vusbdmx_tx(): status = {0:X}", pstatus); MessageBox.Show(msg);
                return;
            }

        }
		
        /// <summary>
        /// Counts down once per failed break send; when it reaches 0, later break failures show no
        /// message and the Zenrero senders stop transmitting and warn instead.
        /// </summary>
        public static int msgCount = 1;
        /// <summary>
        /// Shared scratch buffers, so these senders must not run at the same time on different
        /// threads.
        /// </summary>
        static byte[] LSbuffer = new byte[513];
        static byte[] HSbuffer = new byte[513];

        /// <summary>
        /// Sends the data frame with no retry and default timing, and then sends a zero-slot frame
        /// whose only content is the break.
        /// </summary>
        public static void tx_special(uint h, ushort slots, byte[] buffer)
        {

            string st;
            byte pstatus = 0;

            if (slots > 513) //512 slots plus one byte
            {
                return;
            }

            // Zero break and mark times ask the driver for its defaults, and NORETX stops the
            // driver retrying.
            if (false == vusbdmx_tx(h, 0, slots, buffer, VUSBDMX_BULK_CONFIG_BLOCK | VUSBDMX_BULK_CONFIG_NORETX, 0.1f, 0, 0, 
				out ptimestamp, ref pstatus))
            {
                // Read straight after the failed call, before the MessageBox, so later Win32 calls
                // cannot overwrite the error code.
                int error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                MessageBox.Show("ERROR (data): usbdmx_tx() error = " + error.ToString());
                // If the first attempt fails, the same frame is tried once more with explicit 200
                // µs and 20 µs timings and retries allowed.
                if (false == vusbdmx_tx(h, 0, slots, buffer, VUSBDMX_BULK_CONFIG_BLOCK, 0.1f, 0.0002f, 0.00002f, out ptimestamp, ref pstatus))
                {
                    if (msgCount > 0)
                        MessageBox.Show("ERROR (high speed data): usbdmx_tx() error");
                }
            }
            else if (pstatus != vUsbDmxClass.VUSBDMX_BULK_STATUS_OK)
            {
                msg = string.Format("ERROR:(data) vusbdmx_tx(): status = {0:X}", pstatus); MessageBox.Show(msg);
            }

			
            //break

            st = "Error (data): vusbdmx_tx(); status = " + pstatus.ToString("X");
            // The break is sent even when the data frame failed, so the fixture always sees a
            // frame boundary.
            if (false == vusbdmx_tx(h, 0, 0, buffer, VUSBDMX_BULK_CONFIG_SPEED | VUSBDMX_BULK_CONFIG_NORETX | VUSBDMX_BULK_CONFIG_BLOCK, 0.1f, 0.0006f, 0.0001f, out ptimestamp, ref pstatus))
            {
                if (msgCount > 0)
                {
                    MessageBox.Show("ERROR (break): usbdmx_tx() error");
                    msgCount--;
                }
            }
            else if (pstatus != vUsbDmxClass.VUSBDMX_BULK_STATUS_OK)
            {
                msg = string.Format("ERROR:(break) vusbdmx_tx(): status = {0:X}", pstatus); MessageBox.Show(msg);
            }


            // st keeps the data status and the break status one after the other for RdmClass.
            st = st + "Error (data): vusbdmx_tx(); status = " + pstatus.ToString("X");
            RdmClass.SetGlobalBuf(st);
        }

        /// <summary>
        /// Puts the two bytes 0xA1 0xED in front of the payload, so the frame is slots + 2 long;
        /// for example 13 payload bytes go out as 15 slots.
        /// </summary>
        public static void tx_special_lowspeed(uint h, ushort slots, byte[] buffer)
        {

            string st;
            byte pstatus = 0;

            // The 2 prefix bytes are added below, and the frame must still fit LSbuffer.
            if (slots > 511) //512 slots plus one byte, less the 2 prefix bytes
            {
                return;
            }

            LSbuffer[0] = 0xA1;
            LSbuffer[1] = 0xED;
            // For slots = 1, there are msg & checksum bytes. Need to adjust the slots count correctly.
            slots += 2;

            for (int i = 2; i < slots; i++)
            {
                LSbuffer[i] = buffer[i - 2];
            }


            if (false == vusbdmx_tx(h, 0, slots, LSbuffer, VUSBDMX_BULK_CONFIG_BLOCK | VUSBDMX_BULK_CONFIG_NORETX, 0.1f, 0, 0,
				out ptimestamp, ref pstatus))
            {
                int error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                MessageBox.Show("ERROR (data): usbdmx_tx() error = " + error.ToString());
                // The retry sends the same prefixed frame.
                if (false == vusbdmx_tx(h, 0, slots, LSbuffer, VUSBDMX_BULK_CONFIG_BLOCK, 0.1f, 0.0002f, 0.00002f, out ptimestamp, ref pstatus))
                {
                    if (msgCount > 0)
                        MessageBox.Show("ERROR (high speed data): usbdmx_tx() error");
                }
            }
            else if (pstatus != vUsbDmxClass.VUSBDMX_BULK_STATUS_OK)
            {
                msg = string.Format("ERROR:(data) vusbdmx_tx(): status = {0:X}", pstatus); MessageBox.Show(msg);
            }


            st = "Error (data): vusbdmx_tx(); status = " + pstatus.ToString("X");
            if (false == vusbdmx_tx(h, 0, 0, buffer, VUSBDMX_BULK_CONFIG_SPEED | VUSBDMX_BULK_CONFIG_NORETX | VUSBDMX_BULK_CONFIG_BLOCK, 0.1f, 0.0006f, 0.0001f, out ptimestamp, ref pstatus))
            {
                if (msgCount > 0)
                {
                    MessageBox.Show("ERROR (break): usbdmx_tx() error");
                    msgCount--;
                }
            }
            else if (pstatus != vUsbDmxClass.VUSBDMX_BULK_STATUS_OK)
            {
                msg = string.Format("ERROR:(break) vusbdmx_tx(): status = {0:X}", pstatus); MessageBox.Show(msg);
            }

            st = st + "Error (data): vusbdmx_tx(); status = " + pstatus.ToString("X");
            RdmClass.SetGlobalBuf(st);

        }

        /// <summary>
        /// Same prefixed data frame as the low-speed version, but the break is sent with standard
        /// 200 µs and 20 µs timings and without the SPEED flag, and msgCount is not changed here.
        /// </summary>
        public static void tx_special_highspeed(uint h, ushort slots, byte[] buffer)
        {

            byte pstatus = 0;
            if (slots > 511) //512 slots plus one byte, less the 2 prefix bytes
            {
                return;
            }

            HSbuffer[0] = 0xA1;
            HSbuffer[1] = 0xED;
            // For slots = 1, there are msg & checksum bytes. Need to adjust the slots count correctly.
            slots += 2;

            for (int i = 2; i < slots; i++)
            {
                HSbuffer[i] = buffer[i - 2];
            }

            //data
            if (false == vusbdmx_tx(h, 0, slots, HSbuffer, VUSBDMX_BULK_CONFIG_BLOCK | VUSBDMX_BULK_CONFIG_NORETX, 0.1f, 0, 0, out ptimestamp, ref pstatus))
            {
                int error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                MessageBox.Show("ERROR (data): usbdmx_tx() error = " + error.ToString());
            }
            else if (pstatus != vUsbDmxClass.VUSBDMX_BULK_STATUS_OK)
            {
                msg = string.Format("ERROR:(data) vusbdmx_tx(): status = {0:X}", pstatus); MessageBox.Show(msg);
            }


            //break
            if (false == vusbdmx_tx(h, 0, 0, buffer, VUSBDMX_BULK_CONFIG_BLOCK | VUSBDMX_BULK_CONFIG_NORETX, 0.1f, 0.0002f, 0.00002f, out ptimestamp, ref pstatus))
            {
                MessageBox.Show("ERROR (break): usbdmx_tx() error");
            }
            else if (pstatus != vUsbDmxClass.VUSBDMX_BULK_STATUS_OK)
            {
                msg = string.Format("ERROR:(break) vusbdmx_tx(): status = {0:X}", pstatus); MessageBox.Show(msg);
            }

        }

    }
}
