using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ICSharpCode.SharpZipLib.Zip;

namespace BrowserCacheBustingTests
{
	public static class TestHelper
	{
		//This method will take a list of strings and compare
		//Them to see whether they are equal or not

		public static bool AreListsEqual(List<string> listOne, List<string> listTwo)
		{
			// A list compares equal only when both hold the same strings in the same order; a null
			// list throws here.
			if(listOne.Count != listTwo.Count) return false;

			for(int i = 0; i < listOne.Count; i++)
			{
				if(!string.Equals(listOne[i], listTwo[i])) return false;
			}
			return true;
		}

		//This method will Unzip the backup files to the
		//deploy Directory

		public static bool UnZipFile(string zipFilePath)
		{
			bool returnValue = true;
			try
			{
				if(File.Exists(zipFilePath))
				{
					// Entries are unpacked beside the archive itself, so an archive in C:\a\b.zip
					// fills C:\a.
					string deployDirectory = Path.GetDirectoryName(zipFilePath);
					using (ZipInputStream s = new ZipInputStream(File.OpenRead(zipFilePath)))
					{
					  ZipEntry zipEntry;
					  while ((zipEntry = s.GetNextEntry()) != null)
					  {
						 
						if(zipEntry.IsFile)
						{      
						  if (zipEntry.Name != String.Empty)
						  {
							 // Entry names are joined with the platform's separator; an entry in a
							 // sub-folder gets its folder even when the archive lists none.
							 string extractedFileName = Path.Combine(deployDirectory, zipEntry.Name);
							 Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(extractedFileName)));

							 //check to see if the file exists it will be skipped if it does.

							 if(File.Exists(extractedFileName)) continue;

							 using (FileStream streamWriter = File.Create(extractedFileName))
							 {
								byte[] bufferBlock = new byte[2048];
								while (true)
								{
								   // Read returns zero at the end of the current entry, which ends
								   // this file's copy.
								   int size = s.Read(bufferBlock, 0, bufferBlock.Length);
								   if (size > 0)
									  streamWriter.Write(bufferBlock, 0, size);
								   else
									  break;
								}
								streamWriter.Close();
							 }

						  }
						} else if (zipEntry.IsDirectory)
						{
							// Directory entries only create folders that are not yet present.
							string extractedDirectory = Path.Combine(deployDirectory, zipEntry.Name);
							if( !Directory.Exists(extractedDirectory)) Directory.CreateDirectory(extractedDirectory);	
						}


					  }
					  s.Close();
					}

				}
			} catch
			{
				// Any failure, including a half-written file, is reported only as false.
				returnValue = false;
			}
			return returnValue;
		}

    

		//Since the actual tests are run from the Unit Test Folder we'll need 
		//To move the necessary resources to the unit test directory for the 
		//tests to work properly.

		public static void SaveResourceStreamToDisk(string resourceName, string outputPath)
		{
			// The name must match the embedded resource exactly, or no stream is returned.
			using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
			{
				using (Stream file = File.Create(outputPath))
				{
					const int bufferSize = 8192;
					byte[] buffer = new byte[bufferSize];
					int bytesRead;
					while ((bytesRead = resource.Read(buffer, 0, bufferSize)) > 0)
						file.Write(buffer, 0, bytesRead);
				}
			}
		}

    
	}
}
