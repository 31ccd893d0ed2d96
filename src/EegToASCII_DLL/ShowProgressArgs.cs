/*
 * Carries a progress report: whether to show it, how much remains and is done, the file
 * description, and a cancel flag that starts false.
 */
using System;
using EegAnalyzersB;

namespace EegToASCII
{


	/// <summary>
	/// Summary description for ShowProgressArgs.
	/// </summary>
	public class ShowProgressArgs : System.EventArgs
	{		
		public ShowProgressArgs(bool visible, ulong togo, ulong done, EegDataInfo eegDataInfo) 
		{	
			m_Visible = visible;
			m_Togo =  togo;
			m_Done = done;
			m_EegDataInfo = eegDataInfo;
		}

		public bool m_Visible;
		public ulong m_Togo;
		public ulong m_Done;
		public EegDataInfo m_EegDataInfo;
		public bool m_Cancel = false;

	}
}
