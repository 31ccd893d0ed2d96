// Stand-in for CustomButton of the maker's EegControls library, which can't be had:
// a plain Windows Forms Button with the properties that EegToASCIIForm sets.
using System.Drawing;
using System.Windows.Forms;

namespace EegControls
{
	public class enumType
	{
		public enum BtnShape { Rectangle }
		public enum BtnStyle { Popup }
	}

	public class CustomButton : Button
	{
		private Point m_AdjustImageLocation;
		private enumType.BtnShape m_BtnShape;
		private enumType.BtnStyle m_BtnStyle;
		private Color m_InnerColor2;

		public Point AdjustImageLocation
		{
			get { return m_AdjustImageLocation; }
			set { m_AdjustImageLocation = value; }
		}

		public enumType.BtnShape BtnShape
		{
			get { return m_BtnShape; }
			set { m_BtnShape = value; }
		}

		public enumType.BtnStyle BtnStyle
		{
			get { return m_BtnStyle; }
			set
			{
				m_BtnStyle = value;
				if (value == enumType.BtnStyle.Popup) this.FlatStyle = FlatStyle.Popup;
			}
		}

		// the button's face colour
		public Color InnerColor1
		{
			get { return this.BackColor; }
			set { this.BackColor = value; }
		}

		public Color InnerColor2
		{
			get { return m_InnerColor2; }
			set { m_InnerColor2 = value; }
		}
	}
}
