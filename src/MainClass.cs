using System;
using System.Text;
using System.IO;
namespace AMBextract
{
	class MainClass
	{
		//everything kept public static for ease of use

		public static Boolean forceLowercase = false;
		public static Boolean fileListOnly = false;

		public struct FileEntry
		{
			public uint offset;
			public uint length;
			public string fileName;
		};

		public static void Main (string[] args)
		{
			if (args.Length == 0)
			{
				Console.WriteLine("AMBextract 1.1 - 2010 Jordan Example");
				Console.WriteLine("Usage: ambextract [arguments] filename.amb\n");
				Console.WriteLine("Optional arguments:");
				Console.WriteLine("-l Force lowercase filenames for output");
				Console.WriteLine("-f Display file list only, don't extract");
				Console.WriteLine("Goodbye.");
				return;
			}
			
			//safe-guard for arguments, even though no arguments are mandatory they still shouldn't be executed as file path
			if (args.Length > 1)
			{
				for (int i = 0; i < args.Length; i++)
				{
					if (args[i].Equals("-l"))
					{
						forceLowercase = true;
					}
					else if (args[i].Equals("-f"))
					{
						fileListOnly = true;
					}
				}
			}
			
			//takes the rest of the arguments and checks them for files
			foreach (string filename in args)
			{
				if (File.Exists(filename))
				{
					Console.WriteLine("-- Input File: " + filename);
					Extract(filename);
				}
			}
		}

		public static void Extract(string filename)
		{
			FileStream fileIn = File.OpenRead(filename);

			byte[] strHeader = new byte[4];
			fileIn.Read(strHeader, 0, 4);

			//check the headers
			if (strHeader[0] == 35 && strHeader[1] == 65 && strHeader[2] == 77 && strHeader[3] == 66) //= "#AMB" ascii
			{
				uint numAMB = 0;
				uint fileNameOffset = 0;

				bool isBigEndian = false;

				fileIn.Read(strHeader, 0, 4);
				// A zero in byte 4 is taken as big-endian; every later counter and offset is
				// decoded with this flag.
				if (strHeader[0] == 0) //check byte 4 to see if AMB is in big-endian mode, and grab main counters
				{
					isBigEndian = true;
				}

				fileIn.Position = 16;
				fileIn.Read(strHeader, 0, 4);
				numAMB = BytesToInt(strHeader, isBigEndian);

				fileIn.Position = 28;
				fileIn.Read(strHeader, 0, 4);
				fileNameOffset = BytesToInt(strHeader, isBigEndian);

				// The entry count comes straight from the file, so a huge value allocates a huge
				// array.
				FileEntry[] files = new FileEntry[numAMB];
				fileIn.Position = 32;

				//grab the file entries for the AMB
				for (uint i = 0; i < numAMB; i++)
				{
					files[i] = new FileEntry();
					fileIn.Read(strHeader, 0, 4);
					files[i].offset = BytesToInt(strHeader, isBigEndian);

					fileIn.Read(strHeader, 0, 4);
					files[i].length = BytesToInt(strHeader, isBigEndian);

					// Each index entry is 16 bytes: offset, length, then 8 skipped bytes, starting
					// at 32.
					fileIn.Seek(8, SeekOrigin.Current); //always 8 bytes of dunno
				}

				//if we found an offset for filenames then lets parse those out too
				if (fileNameOffset > 0)
				{
					fileIn.Position = fileNameOffset;

					for (uint i = 0; i < numAMB; i++)
					{
						files[i].fileName = GrabString(fileIn, 32); //32 character filename length is assumed
						if (forceLowercase)
						{
							files[i].fileName = files[i].fileName.ToLower();
						}
					}
				}

				//for amb's that don't have file names, we import our own
				for (uint i = 0; i < numAMB; i++)
				{
					if (String.IsNullOrEmpty(files[i].fileName))
					{
						// Entry 7 of "data.amb" becomes "data_007.bin"; past 999 the number simply
						// grows wider.
						string num = i.ToString().PadLeft(3, '0');
						files[i].fileName = Path.GetFileNameWithoutExtension(filename) + "_" + num + ".bin";
					}
				}

				//if we only want a file list, we output it here
				if (fileListOnly)
				{
					for (long i = 0; i < numAMB; i++)
					{
						Console.WriteLine(files[i].fileName);
					}
				}
				//otherwise, we extract the files from the AMB
				else
				{
					//make sure we have an output directory first
					if (!Directory.Exists("out/")) {
						Directory.CreateDirectory("out/");
					}

					for (long i = 0; i < numAMB; i++)
					{
						Console.WriteLine("Extracting: " + files[i].fileName);
						ExtractFile(fileIn, files[i]);
					}
				}
			}
			fileIn.Close();
		}

		public static void ExtractFile(FileStream input, FileEntry file)
		{ 
			string baseDir = Path.GetFullPath("out/");
			// The trailing separator keeps a sibling folder such as "out2" from passing the prefix
			// check below.
			if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				baseDir += Path.DirectorySeparatorChar;
			}
			// GetFullPath resolves ".." segments taken from the archive's name table, so a name
			// that climbs out of the output folder fails the prefix check and is skipped.
			string targetPath = Path.GetFullPath(Path.Combine(baseDir, file.fileName));
			if (!targetPath.StartsWith(baseDir, StringComparison.Ordinal))
			{
				Console.WriteLine("Skipping (outside output folder): " + file.fileName);
				return;
			}

			FileStream output = new FileStream(targetPath, FileMode.Create);
			byte[] buffer = new byte[1024];
			uint size = file.length;

			input.Position = file.offset;

			// A short read (truncated archive) ends the copy early, leaving a shorter output file
			// rather than looping forever.
			while (size > 0)
			{
				if (size > 1024)
				{
					int read = input.Read(buffer, 0, 1024);
					if (read <= 0)
						break;
					size = size - (uint)read;
					output.Write(buffer, 0, read);
				}
				else
				{
					// Size is at most 1024 here, so the cast to int cannot overflow.
					int read = input.Read(buffer, 0, (int)size);
					if (read <= 0)
						break;
					size = size - (uint)read;
					output.Write(buffer, 0, read);
				}
			}
			output.Close();
			output.Dispose();
		}

		/// <summary>
		/// Example: bytes 01 00 00 00 give 1 in little-endian and 16777216 in big-endian.
		/// </summary>
		public static uint BytesToInt(byte[] val, Boolean bigEndian)
		{ 
			uint num = 0;
			if (bigEndian == true)
			{
				num = val[3];
				num |= ((uint)val[2]) << 8;
				num |= ((uint)val[1]) << 16;
				num |= ((uint)val[0]) << 24;
				return num;
			}
			else
			{
				num = val[0];
				num |= ((uint)val[1]) << 8;
				num |= ((uint)val[2]) << 16;
				num |= ((uint)val[3]) << 24;
				return num;
			}
		}

		public static string GrabString(FileStream fs, int length)
		{
			byte[] bytes = new byte[length];
			fs.Read(bytes, 0, length);

			StringBuilder sb = new StringBuilder();
			
			for (int i = 0; i < length; i++)
			{
				// Names are read as single-byte characters and cut at the first null; 32 bytes are
				// consumed either way so the next name stays aligned.
				if (bytes[i] == 0x00) //stop on null
				{
					break;
				}
				sb.Append ((char)bytes[i]);
			}

			return sb.ToString();
		}
	}
}
