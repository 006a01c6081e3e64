/*
 * Writes 16 bytes, given as hex text on the command line, to one block of a contactless card
 * through the native reader library. Main opens the serial port from the first two arguments, then
 * passes the third to RF_write and prints both outcomes as "True,False"-style text. RF_write goes
 * through the card sequence in order: readTag requests, anticollides and selects the card,
 * Authentication runs on the target block, and only then is the block written. Every native call
 * uses device handle 0.
 */
using System;
using System.Runtime.InteropServices;
using System.Media;
using Microsoft.VisualBasic;
namespace VBCallReader
{
	[Microsoft.VisualBasic.CompilerServices.StandardModule]
	internal sealed class Module1
	{
		//'Initial Port
		[DllImport("MasterRD.dll", EntryPoint="rf_init_com", ExactSpelling=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, SetLastError=true)] public static extern short rf_init_com(short port, int baud);
		//'Close Port
		[DllImport("MasterRD.dll", EntryPoint="rf_ClosePort", ExactSpelling=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, SetLastError=true)] public static extern short rf_ClosePort();
		//'Request Card
		[DllImport("MasterRD.dll", EntryPoint="rf_request", ExactSpelling=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, SetLastError=true)] public static extern short rf_request(short icdev, byte model, ref ushort TagType);
		//'Select anticollision
		[DllImport("MasterRD.dll", EntryPoint="rf_anticoll", ExactSpelling=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, SetLastError=true)] public static extern short rf_anticoll(short icdev, byte bcnt, ref byte ppsnr, ref byte pRLength);
		//'Select Card
		[DllImport("MasterRD.dll", EntryPoint="rf_select", ExactSpelling=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, SetLastError=true)] public static extern short rf_select(short icdev, ref byte pSnr, byte srclen, ref byte size);
		//'Validity to block M1 cards PSW
		[DllImport("MasterRD.dll", EntryPoint="rf_M1_authentication2", ExactSpelling=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, SetLastError=true)] public static extern short rf_M1_authentication2(short icdev, byte model, byte block, ref byte key);
		//'M1 card block reading
		[DllImport("MasterRD.dll", EntryPoint="rf_M1_read", ExactSpelling=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, SetLastError=true)] public static extern short rf_M1_read(short icdev, byte block, ref byte buff, ref byte pLen);
		//'M1 card block writes
		[DllImport("MasterRD.dll", EntryPoint="rf_M1_write", ExactSpelling=true, CharSet=System.Runtime.InteropServices.CharSet.Ansi, SetLastError=true)] public static extern short rf_M1_write(short icdev, byte block, ref byte buff);
		
		[System.STAThread]
		public static void Main(string[] args)
		{
			// Main needs at least three arguments: port, baud rate and the hex payload. The write
			// is attempted even when opening the port fails.
			bool a = Connection_com(args[0], args[1]);
			bool b = RF_write(args[2]);
			System.Console.WriteLine("{0},{1}", a, b);
		}
		
		public static bool Connection_com(string ports, string bauds)
		{
			short port;
			int baud;
			// Convert throws a FormatException on non-numeric text, so bad port or baud arguments
			// end the program rather than returning false.
			port = System.Convert.ToInt16(ports);
			baud = System.Convert.ToInt32(bauds);
			short a = rf_init_com(port, baud);
			// The native call signals success with 0; any other code makes this return false.
			if(!(a == Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble("0")))
			{
				return false;
			}
			else
			{
				return true;
			}
		}
		
		
		public static bool RF_write(string rftext)
		{
			short a;
			short gsec;
			short gnext;
			short gstart;
			byte[] key = new byte[201];
			byte[] data = new byte[201];
			string temp;
			byte blk;
			// Selecting the card must come before authentication and writing; the returned status
			// text is not examined here.
			string rttt = readTag();
			gstart = 1;
			gsec = 1;
			gnext = 1;
			temp = Microsoft.VisualBasic.Strings.Trim("FFFFFFFFFFFF");
			a = 0;
			do
			{
				// Each pair of characters becomes one byte through Val("&H.."), so the six pairs
				// of "FF" give six bytes of 255.
				key[a] = (byte) (System.Math.Round(Microsoft.VisualBasic.Conversion.Val("&H" + Microsoft.VisualBasic.Strings.Mid(temp, (a * 2) + 1, 2))));
				a = (short) (a + 1);
			} while (a <= 5);
			// The block number is sector times four plus block: 1 * 4 + 1 = 5.
			gstart = (short) (((gsec * 4) + gnext));
			temp = Microsoft.VisualBasic.Strings.Trim(rftext);
			// Only exactly 32 hex digits after trimming go on to the write.
			if(!(Microsoft.VisualBasic.Strings.Len(temp) == 32) || !System.Text.RegularExpressions.Regex.IsMatch(temp, "^[0-9A-Fa-f]*\\z"))
			{
				return false;
			}
			else
			{
				a = 0;
				do
				{
					// Two hex digits per byte fill data[0..15]; for example "0A1B..." gives
					// data[0] = 10 and data[1] = 27.
					data[a] = (byte) (System.Math.Round(Microsoft.VisualBasic.Conversion.Val("&H" + Microsoft.VisualBasic.Strings.Mid(temp, (a * 2) + 1, 2))));
					a = (short) (a + 1);
				} while (a <= 15);
				blk = (byte) (gstart);
				// Authentication is given the same sector and block pair, so it derives the same
				// block 5 that is written.
				Authentication(gsec, gnext);
				// Passing ref data[0] hands the native code the start of the array, from which the
				// 16 bytes are written.
				a = rf_M1_write(0, blk, ref data[0]);
				if(!(a == Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble("0")))
				{
					return false;
				}
				else
				{
					return true;
				}
			}
		}
		/// <summary>
		/// Builds the six-byte key in the same way as RF_write and authenticates block sector * 4 +
		/// block with mode byte 0x60. The status code is kept in a local and not returned.
		/// </summary>
		public static void Authentication(object sector, object block)
		{
			
			short a;
			short gstart;
			byte[] key = new byte[201];
			
			
			string temp = Microsoft.VisualBasic.Strings.Trim("FFFFFFFFFFFF");
			
			a = 0;
			do
			{
				key[a] = (byte) (System.Math.Round(Microsoft.VisualBasic.Conversion.Val("&H" + Microsoft.VisualBasic.Strings.Mid(temp, (a * 2) + 1, 2))));
				a = (short) (a + 1);
			} while (a <= 5);
			
			// Checked arithmetic throws OverflowException if the block number does not fit in a
			// short, or below in a byte.
			gstart = checked((short) ((Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(sector) * 4 + Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(block))));
			
			byte model = 0x60;
			
			
			byte blk;
			blk = checked((byte) (gstart));
			
			a = rf_M1_authentication2(0, model, blk, ref key[0]);
			
		}
		public static string readTag()
		{
			short a;
			ushort TagType = 0;
			byte[] snr = new byte[201];
			short icdev = 0;
			int model = 0x52;
			byte len = 0;
			string temp;
			a = rf_request(icdev, (byte) model, ref TagType);
			
			// Anticollision fills snr with the card serial and sets len to the number of bytes
			// returned.
			a = rf_anticoll(0, 4, ref snr[0], ref len);
			temp = "";
			for(a = 0; a <= len - 1; a++)
			{
				// Each serial byte is turned into two uppercase hex digits, with a leading "0"
				// added for values below 16, so 0x0A becomes "0A".
				temp = (string) (Microsoft.VisualBasic.CompilerServices.Operators.ConcatenateObject(Microsoft.VisualBasic.CompilerServices.Operators.ConcatenateObject((object) temp, Microsoft.VisualBasic.Interaction.IIf(((short) Microsoft.VisualBasic.Conversion.Hex(snr[a]).Length) < 2, "0", "")), Microsoft.VisualBasic.Conversion.Hex(snr[a])));
			}
			
			// The returned text depends only on this select result, not on the request or
			// anticollision codes.
			a = rf_select(0, ref snr[0], 4, ref len);
			
			
			if(!(a == Microsoft.VisualBasic.CompilerServices.Conversions.ToDouble("0")))
			{
				return "[No Card Select] ";
			}
			else
			{
				return "[Read Tag OK]";
			}
		}
	}
	
	
}
