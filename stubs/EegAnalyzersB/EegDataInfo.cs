// Stand-in for EegDataInfo of the maker's EegAnalyzersB library, which can't be had.
// It reads the plain exam layout that the README documents: NAME.eeg (signed 16-bit samples,
// scan after scan), NAME.bni (header lines "key = value"), NAME.xml (the exam's DataEvents),
// and the slices NAME_1.eeg, NAME_2.eeg, ... under the one header.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using EegToASCII;

namespace EegAnalyzersB
{
	public class EegDataInfo
	{
		private string m_ExamPath;
		private string m_LogPath;
		private double m_Rate;
		private string[] m_Labels;
		private string[] m_LabelsOut;
		private ArrayList m_Montage = new ArrayList();
		private DateTime m_BeginDateTime;
		private DataClock m_Clock;
		private DataEvents m_Events = new DataEvents();
		private int m_SliceIndex;
		private ulong m_FileLength;
		private BinaryReader m_DataReader;
		private string m_LastStamp;
		private bool m_HasErrors;

		public double Rate { get { return m_Rate; } }
		public uint NChan { get { return (uint)m_Labels.Length; } }
		public string[] Labels { get { return m_Labels; } }
		public uint NChanRemontaged { get { return (uint)m_LabelsOut.Length; } }
		public string[] LabelsOut { get { return m_LabelsOut; } }
		public uint SampleLength { get { return this.NChan * 2; } }
		public uint ScansPerEpoch { get { return (uint)m_Rate; } }
		public DateTime BeginDateTime { get { return m_BeginDateTime; } }
		public DataClock Clock { get { return m_Clock; } }
		public DataEvents Events { get { return m_Events; } }
		public int SliceIndex { get { return m_SliceIndex; } }
		public string FilePath { get { return this.SlicePath(m_SliceIndex); } }

		public BinaryReader DataReader
		{
			get { return m_DataReader; }
			set { m_DataReader = value; }
		}

		public ulong FileLength
		{
			get { return m_FileLength; }
			set { m_FileLength = value; }
		}

		public static EegDataInfo GetEegDataInfoFromExamFile(string examPath, out Exception ex)
		{
			ex = null;
			try
			{
				return new EegDataInfo(examPath);
			}
			catch (Exception e)
			{
				ex = e;
				return null;
			}
		}

		private EegDataInfo(string examPath)
		{
			m_ExamPath = examPath;
			m_LogPath = Path.ChangeExtension(examPath, ".log");
			Hashtable header = this.ReadHeader(true);

			if (!double.TryParse((string)header["Rate"], NumberStyles.Float, CultureInfo.InvariantCulture, out m_Rate) || m_Rate < 1)
				throw this.LogError("No usable Rate: " + header["Rate"]);
			string labels = (string)header["Labels"];
			if (labels == null || labels.Trim() == "")
				throw this.LogError("No Labels");
			m_Labels = labels.Split(',');
			for (int i = 0; i < m_Labels.Length; i++) m_Labels[i] = m_Labels[i].Trim();

			if (!DateTime.TryParseExact((string)header["BeginDateTime"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out m_BeginDateTime))
				this.LogError("BeginDateTime does not parse: " + header["BeginDateTime"]);

			ArrayList labelsOut = new ArrayList();
			string montage = (string)header["Montage"];
			foreach (string formula in (montage == null ? new string[0] : montage.Split(',')))
			{
				string[] ab = formula.Split('-');
				int a = ab.Length == 2 ? Array.IndexOf(m_Labels, ab[0].Trim()) : -1;
				int b = ab.Length == 2 ? Array.IndexOf(m_Labels, ab[1].Trim()) : -1;
				if (a < 0 || b < 0)
				{
					this.LogError("Montage formula does not parse: " + formula);
					continue;
				}
				m_Montage.Add(new int[] { a, b });
				labelsOut.Add(formula.Trim());
			}
			m_LabelsOut = (string[])labelsOut.ToArray(typeof(string));

			m_Clock = new DataClock(m_BeginDateTime, m_Rate);
			string eventsPath = Path.ChangeExtension(examPath, ".xml");
			if (File.Exists(eventsPath))
			{
				using (FileStream stream = File.OpenRead(eventsPath))
				{
					m_Events = (DataEvents)new XmlSerializer(typeof(DataEvents)).Deserialize(stream);
				}
			}
		}

		private Hashtable ReadHeader(bool logErrors)
		{
			Hashtable header = new Hashtable();
			foreach (string line in File.ReadAllLines(Path.ChangeExtension(m_ExamPath, ".bni")))
			{
				int eq = line.IndexOf('=');
				if (eq > 0)
					header[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
				else if (logErrors && line.Trim() != "")
					this.LogError("Header line is not 'key = value': " + line);
			}
			return header;
		}

		private Exception LogError(string message)
		{
			m_HasErrors = true;
			File.AppendAllText(m_LogPath, DateTime.Now.ToString("s") + " " + message + Environment.NewLine);
			return new FormatException(message);
		}

		public bool HasErrors()
		{
			return m_HasErrors;
		}

		public bool IsLive()
		{
			return "1".Equals(this.ReadHeader(false)["Live"]);
		}

		private string SlicePath(int index)
		{
			if (index == 0) return m_ExamPath;
			return Path.Combine(Path.GetDirectoryName(m_ExamPath),
				Path.GetFileNameWithoutExtension(m_ExamPath) + "_" + index + Path.GetExtension(m_ExamPath));
		}

		public bool HasMoreSlices()
		{
			return File.Exists(this.SlicePath(m_SliceIndex + 1));
		}

		public bool SwitchToNextSlice()
		{
			if (!this.HasMoreSlices()) return false;
			m_SliceIndex++;
			m_FileLength = 0;
			return true;
		}

		// the slice file's length and last write time
		private string FileStamp()
		{
			FileInfo info = new FileInfo(this.FilePath);
			return info.Exists ? info.Length + " " + info.LastWriteTimeUtc.Ticks : "";
		}

		public void ResetLastWriteTime()
		{
			m_LastStamp = this.FileStamp();
		}

		public bool IsGrowing()
		{
			return this.FileStamp() != m_LastStamp;
		}

		// whole scans between FileLength and fileLength; fileLength is cut back to the end of the last one
		public ulong GetSamplesCountToGo(ref ulong fileLength)
		{
			ulong scans = fileLength > m_FileLength ? (fileLength - m_FileLength) / this.SampleLength : 0;
			fileLength = m_FileLength + scans * this.SampleLength;
			return scans;
		}

		public ulong GetDataOffset(ulong fileLength, ulong scansToGo)
		{
			return fileLength - scansToGo * this.SampleLength;
		}

		public ushort ReadDataPoint()
		{
			return m_DataReader.ReadUInt16();
		}

		public bool ApplyMontage(ushort[] samples, bool raw, LoFilter[] lo, Butter2Pole[] hi, NotchFilter[] notch, ref double[] data, ref string[] formulas)
		{
			if (!raw && m_Montage.Count == 0) return false;
			formulas = raw ? m_Labels : m_LabelsOut;
			if (data == null || data.Length != formulas.Length) data = new double[formulas.Length];
			for (int i = 0; i < data.Length; i++)
			{
				int[] ab = raw ? null : (int[])m_Montage[i];
				double value = raw ? (short)samples[i] : (short)samples[ab[0]] - (short)samples[ab[1]];
				if (lo != null && i < lo.Length) value = lo[i].Filter(value);
				if (hi != null && i < hi.Length) value = hi[i].Filter(value);
				if (notch != null && i < notch.Length) value = notch[i].Filter(value);
				data[i] = value;
			}
			return true;
		}
	}
}
