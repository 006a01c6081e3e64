/*
 * Runs the built program as a separate process against a card file named in MASTERRD_CARD, then
 * compares the file's bytes with what each case expects. CardFile writes each case's image to a
 * fresh temporary file, and Run returns what the program printed.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace VBCallReader.Tests
{
	public class ProgramTests
	{
		const string Data = "00112233445566778899AABBCCDDEEFF";
		static readonly byte[] Blank = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "blank-card.bin"));
		
		// Runs the program as its users do, with MASTERRD_CARD naming the card in the stand-in reader's field,
		// and gives what it wrote to standard output and standard error.
		static string Run(string card, params string[] args)
		{
			var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
			start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "VBCallReader.dll"));
			foreach(string arg in args)
				start.ArgumentList.Add(arg);
			start.Environment["MASTERRD_CARD"] = card;
			using(var process = Process.Start(start))
			{
				// Standard error is read in the background while standard output is read to its
				// end, so neither pipe can fill and stall the child.
				var error = process.StandardError.ReadToEndAsync();
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				// Error text follows output, so a test can find an exception name printed to
				// standard error.
				return output + error.Result;
			}
		}
		
		static string CardFile(byte[] content)
		{
			string card = Path.GetTempFileName();
			File.WriteAllBytes(card, content);
			return card;
		}
		
		[Theory]
		[InlineData("9600")]
		[InlineData("115200")]
		public void WritesTheDataToBlock5OfTheCard(string baud)
		{
			string card = CardFile(Blank);
			Assert.Equal("True,True", Run(card, "1", baud, Data).Trim());
			byte[] expected = (byte[]) Blank.Clone();
			// Block 5 starts at byte 5 * 16 = 80, so the 16 data bytes replace bytes 80 to 95.
			Convert.FromHexString(Data).CopyTo(expected, 5 * 16);
			Assert.Equal(expected, File.ReadAllBytes(card));
		}
		
		[Theory]
		[InlineData("blank", "False,False", "0", "9600", Data)]
		[InlineData("none", "True,False", "1", "9600", Data)]
		[InlineData("other key", "True,False", "1", "9600", Data)]
		[InlineData("blank", "True,False", "1", "9600", "")]
		[InlineData("blank", "System.IndexOutOfRangeException", "1", "9600")]
		public void FailuresLeaveTheCardAsItWas(string inField, string expected, params string[] args)
		{
			// A clone keeps the shared Blank image unchanged for the other cases.
			byte[] content = (byte[]) Blank.Clone();
			// Key A of sector 1 starts its trailer, block 7.
			if(inField == "other key")
				content[7 * 16] = 0;
			string card = CardFile(content);
			if(inField == "none")
				File.Delete(card);
			Assert.Contains(expected, Run(card, args));
			// A deleted file has no bytes to compare.
			if(inField != "none")
				Assert.Equal(content, File.ReadAllBytes(card));
		}
	}
}
