/*
 * Holds one slot's number, type byte and label code, and turns the label code into a short display
 * name. Both constructors store the given slot index plus one, so a zero-based index becomes a
 * one-based number, which getSlotNumber returns widened to int.
 */
using System.IO.Ports;
using System.Windows.Forms;
using System.Windows;

namespace pegasus
{
	public class Slot_Info
	{
			private ushort Slot_Number;
			private byte Slot_Type;
			/// <summary>
			/// Two-byte label code read only by getSlotLabel; the constructor that takes just a
			/// slot number leaves it zero.
			/// </summary>
			private ushort Slot_Label;
			
			public int getSlotNumber() { return Slot_Number; }
			
			public string getSlotLabel()
			{
				// The high byte picks a group in this table: 0x00 intensity, 0x01 position, 0x02
				// colour, 0x03 wheels, 0x04 beam, 0x05 control, and the low byte picks the item,
				// so 0x0102 returns "Tilt". Codes 0x020A–0x020F, 0xFFFF, zero and any unlisted
				// code all return "NoDef.".
				switch(Slot_Label)
				{
					case 0x0001:      
						return "Intens.";
					case 0x0002:      
						return "M. Intens.";
					case 0x0101:      
						return "Pan";
					case 0x0102:      
						return "Tilt";
					case 0x0201:      
						return "Clr Wheel";
					case 0x0202:      
						return "Cyan";
					case 0x0203:      
						return "Yellow";
					case 0x0204:      
						return "Mgnt";
					case 0x0205:      
						return "Red";
					case 0x0206:      
						return "Green";
					case 0x0207:      
						return "Blue";
					case 0x0208:      
						return "ClrTemp";
					case 0x0209:      
						return "ClrScroll";
					case 0x020A:
					case 0x020B:
					case 0x020C:
					case 0x020D:
					case 0x020E:
					case 0x020F:
						return "NoDef.";
					case 0x0210:      
						return "Clr.Sem.";
					case 0x0301:      
						return "Stat.Gb.Wheel";
					case 0x0302:      
						return "Rot.Gb.Whl";
					case 0x0303:      
						return "Prims Whl";
					case 0x0304:      
						return "FxWheel";
					case 0x0401:      
						return "Beam/Iris";
					case 0x0402:      
						return "Focus";
					case 0x0403:      
						return "Frost";
					case 0x0404:      
						return "Strobe";
					case 0x0405:      
						return "Zoom Lens";
					case 0x0406:      
						return "Fram.Shut.";
					case 0x0407:      
						return "Fram.Shut.Rot.";
					case 0x0408:      
						return "Douser";
					case 0x0409:      
						return "Barn Door";
					case 0x0501:      
						return "Lamp Control";
					case 0x0502:      
						return "Fixt. Cntrl";
					case 0x0503:      
						return "Speed";
					case 0x0504:      
						return "Macro Control";
					case 0xFFFF:      
						return "NoDef.";
					default :
						return "NoDef.";
				}
			}
		
		private string[] SlotLabels = new string[0];
					
		// Create a new Slot_Info with specified slot_num
		
		public Slot_Info(ushort slot_n, byte slot_t, ushort slot_l)
		{
			// The sum is computed as int and then cast back, so an index of 65535 wraps to slot
			// number 0.
			Slot_Number = (ushort)(slot_n+1);
			Slot_Label = slot_l;
			Slot_Type=slot_t;
		}
		/// <summary>
		/// Type and label stay zero here, so getSlotLabel gives "NoDef." for such a slot.
		/// </summary>
		public Slot_Info(ushort slot_n)
		{
			Slot_Number = (ushort) (slot_n+1);
		}
	}
}
