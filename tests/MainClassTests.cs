/*
 * xUnit tests for MainClass. Each test builds an AMB archive in memory with Amb, writes it into a
 * fresh temporary folder that is made the current directory, and runs Main with command-line
 * arguments. It then checks the files under "out" and the text captured from Console. The
 * constructor and Dispose swap the working folder and Console.Out, and reset MainClass's static
 * flags, so each test starts from the same state.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace AMBextract.Tests
{
	// One class on purpose: the tests share the current folder, Console and MainClass's static flags.
	public class MainClassTests : IDisposable
	{
		/// <summary>
		/// Saved so Dispose can restore the process-wide working folder and console writer.
		/// </summary>
		readonly string oldDir = Directory.GetCurrentDirectory();
		readonly TextWriter oldOut = Console.Out;
		/// <summary>
		/// A random name under the temp path gives each test instance its own folder.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		readonly StringWriter output = new StringWriter();

		public MainClassTests()
		{
			Directory.CreateDirectory(dir);
			Directory.SetCurrentDirectory(dir);
			Console.SetOut(output);
			// These static flags survive from one test to the next within the process, so a test
			// that passes -f or -l would otherwise affect later tests.
			MainClass.forceLowercase = false;
			MainClass.fileListOnly = false;
		}

		public void Dispose()
		{
			Console.SetOut(oldOut);
			Directory.SetCurrentDirectory(oldDir);
			// The recursive delete removes the archives and "out". It runs after the working
			// folder is restored, so the folder is no longer current when it is deleted.
			Directory.Delete(dir, true);
		}

		// The layout MainClass reads: "#AMB", byte 4 zero for big-endian, count at 16, name-table
		// offset at 28 (0 = none), 16-byte index entries from 32, then 32-byte names, then the data.
		static byte[] Amb(bool bigEndian, string[] names, params byte[][] entries)
		{
			// Example: two entries with names give namesAt = 32 + 32 = 64 and dataAt = 64 + 64 =
			// 128. Without names, dataAt stays at 64.
			int n = entries.Length, namesAt = 32 + 16 * n;
			int dataAt = namesAt + (names == null ? 0 : 32 * n);
			byte[] amb = new byte[dataAt + entries.Sum(e => e.Length)];
			Encoding.ASCII.GetBytes("#AMB").CopyTo(amb, 0);
			amb[4] = (byte)(bigEndian ? 0 : 1);
			void Put(int at, int value)
			{
				// BitConverter uses host byte order, so the reversal yields big-endian bytes on a
				// little-endian host.
				byte[] b = BitConverter.GetBytes(value);
				if (bigEndian)
					Array.Reverse(b);
				b.CopyTo(amb, at);
			}
			Put(16, n);
			if (names != null)
				Put(28, namesAt);
			for (int i = 0; i < n; i++)
			{
				// Each 16-byte index entry holds the data offset at +0 and the length at +4. The
				// remaining eight bytes stay zero.
				Put(32 + 16 * i, dataAt);
				Put(36 + 16 * i, entries[i].Length);
				entries[i].CopyTo(amb, dataAt);
				dataAt += entries[i].Length;
				if (names != null)
					Encoding.ASCII.GetBytes(names[i]).CopyTo(amb, namesAt + 32 * i);
			}
			return amb;
		}

		[Fact]
		public void NoArgumentsPrintsUsageOnly()
		{
			MainClass.Main(new string[0]);
			Assert.Contains("Usage: ambextract [arguments] filename.amb", output.ToString());
			Assert.False(Directory.Exists("out"));
		}

		[Fact]
		public void ExtractsLittleEndianEntriesUnderTheirNames()
		{
			byte[] big = Enumerable.Range(0, 3000).Select(i => (byte)(i % 251)).ToArray();
			File.WriteAllBytes("le.amb", Amb(false, new[] { "A.TXT", "BIG.BIN" }, new byte[] { 1, 2, 3 }, big));
			MainClass.Main(new[] { "le.amb" });
			Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes("out/A.TXT"));
			Assert.Equal(big, File.ReadAllBytes("out/BIG.BIN"));
			Assert.Contains("-- Input File: le.amb", output.ToString());
			Assert.Contains("Extracting: BIG.BIN", output.ToString());
		}

		[Fact]
		public void NamesBigEndianEntriesAfterTheArchiveAndPassesOverOtherArguments()
		{
			File.WriteAllBytes("be.amb", Amb(true, null, new byte[] { 4 }, new byte[] { 5, 6 }));
			File.WriteAllText("bad.amb", "#AMX and then some more bytes of nothing at all");
			// missing.amb is never created, and bad.amb has the wrong magic, so only be.amb should
			// yield files.
			MainClass.Main(new[] { "missing.amb", "bad.amb", "be.amb" });
			// With no name table, files are named from the archive's base name plus a three-digit
			// index and ".bin".
			Assert.Equal(new byte[] { 4 }, File.ReadAllBytes("out/be_000.bin"));
			Assert.Equal(new byte[] { 5, 6 }, File.ReadAllBytes("out/be_001.bin"));
			Assert.Equal(2, Directory.GetFiles("out").Length);
			Assert.Contains("-- Input File: bad.amb", output.ToString());
			Assert.DoesNotContain("missing.amb", output.ToString());
		}

		[Fact]
		public void ListsNamesWithoutExtractingUnderF()
		{
			File.WriteAllBytes("x.amb", Amb(false, new[] { "ONE.DAT", "TWO.DAT" }, new byte[] { 1 }, new byte[] { 2 }));
			MainClass.Main(new[] { "-f", "x.amb" });
			Assert.Equal(new[] { "-- Input File: x.amb", "ONE.DAT", "TWO.DAT" },
				output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
			Assert.False(Directory.Exists("out"));
		}

		[Fact]
		public void LowercasesTableNamesUnderL()
		{
			File.WriteAllBytes("x.amb", Amb(false, new[] { "MiXed.TXT" }, new byte[] { 9, 8 }));
			MainClass.Main(new[] { "-l", "x.amb" });
			// Directory.GetFiles returns paths that include the "out" prefix.
			Assert.Equal(new[] { Path.Combine("out", "mixed.txt") }, Directory.GetFiles("out"));
			Assert.Equal(new byte[] { 9, 8 }, File.ReadAllBytes("out/mixed.txt"));
		}

		[Fact]
		public void SkipsNamesOutsideOutAndCutsEntriesShortAtEndOfFile()
		{
			byte[] amb = Amb(false, new[] { "../escape.bin", "ok.bin", "short.bin" },
				new byte[] { 1 }, new byte[] { 2, 3 }, new byte[] { 4, 5, 6 });
			// Overwrites the third entry's length field at 36 + 32 = 68, claiming far more data
			// than the file holds.
			BitConverter.GetBytes(5000).CopyTo(amb, 36 + 16 * 2); // short.bin claims 5000 bytes, has 3
			File.WriteAllBytes("x.amb", amb);
			MainClass.Main(new[] { "x.amb" });
			Assert.Contains("Skipping (outside output folder): ../escape.bin", output.ToString());
			// A name that escaped "out" would have landed here in the test folder.
			Assert.False(File.Exists("escape.bin"));
			Assert.Equal(new byte[] { 2, 3 }, File.ReadAllBytes("out/ok.bin"));
			Assert.Equal(new byte[] { 4, 5, 6 }, File.ReadAllBytes("out/short.bin"));
		}
	}
}
