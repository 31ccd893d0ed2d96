/*
 * Writes interleaved epochs of doubles as ASCII text, in one of two layouts. Either all channels
 * go to one file as comma-separated lines, one line per scan, or each channel gets its own file
 * with one value per line. Open creates the files and must come first; Close flushes and closes
 * them.
 */
using System;
using System.IO;
using System.Text;
using EegAnalyzersB;

namespace EegToASCII
{
	/// <summary>
	/// Summary description for DataWriter.
	/// </summary>
	public class DataWriter
	{

		// ====== member variables ====== 

		// sample buffer
		private double [] m_sampleOut;
		private FileStream[] m_fileStreamOut;
		private BufferedStream[] m_bufferedStreamOut;

		public DataWriter()
		{
		}

		// ====== methods ====== 

		public bool Open(string outputFilePath, uint nChanOut, bool bSplitChannels) 
		{
			m_sampleOut = new double[nChanOut];
			int nOutputFiles = bSplitChannels? (int)nChanOut : 1;
			this.m_fileStreamOut = new FileStream[nOutputFiles];
			this.m_bufferedStreamOut = new BufferedStream[nOutputFiles];

			string strOutputFileDir = Path.GetDirectoryName(outputFilePath);
			string strOutputFileExt = Path.GetExtension(outputFilePath);
			string strOutputFileName = Path.GetFileNameWithoutExtension(outputFilePath);
			// When splitting, names get an index before the extension, so out.txt becomes
			// out0.txt, out1.txt and so on. Only the first name is checked here, and CreateNew
			// throws if any later one exists.
			string firstOutFileName = Path.Combine(strOutputFileDir
				, strOutputFileName + (nOutputFiles > 1 ? "0" : "") 
				+ strOutputFileExt);
			if (File.Exists(firstOutFileName)) return false;
			for (int i = 0; i < nOutputFiles; i++)
			{
				string strOutputFileFullName = Path.Combine(strOutputFileDir
					, strOutputFileName + (nOutputFiles > 1 ? i.ToString() : "") 
					+ strOutputFileExt);
				m_fileStreamOut[i] = new FileStream(strOutputFileFullName, FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite);
				m_bufferedStreamOut[i] = new BufferedStream(m_fileStreamOut[i]);
			}
			return true;
		}

		public void Close()
		{
			for (int i = 0; i < this.m_bufferedStreamOut.Length; i++)
			{
				// The buffered stream is closed first so its pending bytes reach the file before
				// the file stream closes.
				this.m_bufferedStreamOut[i].Close();
				this.m_fileStreamOut[i].Close();
			}
		}

		
		public int WriteEpochASCII(double[] epochOut) 
		{
			int nTotalBytes = 0;
			int nOutChan = this.m_sampleOut.Length;
			

			ASCIIEncoding ascii = new ASCIIEncoding();

			int nOutFiles = this.m_fileStreamOut.Length;
			// Integer division drops a trailing partial scan.
			for (int indScan = 0; indScan < epochOut.Length/nOutChan; indScan++) 
			{

				/* write an outputSampleArray to the correct file */
				for (int indOutChan = 0; indOutChan < nOutChan; indOutChan++) 
				{
					// With one file, every channel goes to index 0; when split, the channel index
					// is the file index.
					int fileIndex = indOutChan % nOutFiles;


					byte[] buf = null;

					string lineEnd = (nOutFiles > 1 ? "\n" 
						: (indOutChan == (m_sampleOut.Length - 1) ? "\n" : ","));

					double value = epochOut[indScan * nOutChan + indOutChan];
					// Writes at least one and at most two decimals, with no grouping: 3 becomes
					// "3.0" and 3.14159 becomes "3.14".
					string text = value.ToString("####0.0#", System.Globalization.CultureInfo.InvariantCulture) + lineEnd;
					
					buf = ascii.GetBytes(text);

					try
					{
						this.m_bufferedStreamOut[fileIndex].Write(buf, 0, buf.Length);
						nTotalBytes += buf.Length;
					}
					catch (Exception)
					{
						// On a write error, returns the byte count so far instead of throwing.
						return nTotalBytes;
					}
				}
			}
			return nTotalBytes;
		}
	}
}
