// Stand-in for TrialManager of the maker's EegControls library, which can't be had.
// The trial check stays in force: the first start greets the user and offers a trial of
// trialDays days, stored as its start date under HKEY_CURRENT_USER\<trialKey>; no
// registration is made or accepted.
using System;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EegControls
{
	public class TrialManager
	{
		public enum TrialStatus { NotGreeted, GreetedTrialStarted, GreetedTrialExpired, Registered }

		private string m_Caption;
		private string m_TrialKey;
		private int m_TrialDays;

		public TrialManager(string caption, string trialKey, string registrationKey, double productCode, int trialDays)
		{
			m_Caption = caption;
			m_TrialKey = trialKey;
			m_TrialDays = trialDays;
		}

		public TrialStatus CheckTrialStatus()
		{
			RegistryKey key = Registry.CurrentUser.OpenSubKey(m_TrialKey);
			string start = key == null ? null : key.GetValue("TrialStart") as string;
			if (key != null) key.Close();
			if (start == null)
			{
				DialogResult answer = MessageBox.Show("Welcome! Would you like to start your " + m_TrialDays + "-day trial now?",
					m_Caption, MessageBoxButtons.YesNo);
				if (answer != DialogResult.Yes) return TrialStatus.NotGreeted;
				key = Registry.CurrentUser.CreateSubKey(m_TrialKey);
				key.SetValue("TrialStart", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
				key.Close();
				return TrialStatus.GreetedTrialStarted;
			}
			DateTime startDate = DateTime.ParseExact(start, "yyyy-MM-dd", CultureInfo.InvariantCulture);
			return DateTime.Today < startDate.AddDays(m_TrialDays) ? TrialStatus.GreetedTrialStarted : TrialStatus.GreetedTrialExpired;
		}
	}
}
