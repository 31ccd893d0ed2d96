// Stand-in for the filters of the maker's EegAnalyzersB library, which can't be had:
// LoFilter, Butter2Pole and NotchFilter, one instance a channel, each keeping its own state.
using System;

namespace EegAnalyzersB
{
	// one channel's second-order IIR section: y = b0 x + b1 x1 + b2 x2 - a1 y1 - a2 y2
	public abstract class ChannelFilter
	{
		private double m_B0, m_B1, m_B2, m_A1, m_A2;
		private double m_X1, m_X2, m_Y1, m_Y2;

		protected void SetCoefficients(double b0, double b1, double b2, double a0, double a1, double a2)
		{
			m_B0 = b0 / a0;
			m_B1 = b1 / a0;
			m_B2 = b2 / a0;
			m_A1 = a1 / a0;
			m_A2 = a2 / a0;
		}

		public double Filter(double x)
		{
			double y = m_B0 * x + m_B1 * m_X1 + m_B2 * m_X2 - m_A1 * m_Y1 - m_A2 * m_Y2;
			m_X2 = m_X1;
			m_X1 = x;
			m_Y2 = m_Y1;
			m_Y1 = y;
			return y;
		}
	}

	// the low-frequency cut: a first-order high-pass at hz
	public class LoFilter : ChannelFilter
	{
		public LoFilter(double rate, double hz)
		{
			double a = 1.0 / (1.0 + 2.0 * Math.PI * hz / rate);
			this.SetCoefficients(a, -a, 0.0, 1.0, -a, 0.0);
		}
	}

	// the high-frequency cut: a two-pole Butterworth low-pass at hz
	public class Butter2Pole : ChannelFilter
	{
		public Butter2Pole(double rate, double hz)
		{
			double k = Math.Tan(Math.PI * hz / rate);
			this.SetCoefficients(k * k, 2.0 * k * k, k * k, 1.0 + Math.Sqrt(2.0) * k + k * k, 2.0 * (k * k - 1.0), 1.0 - Math.Sqrt(2.0) * k + k * k);
		}
	}

	// a second-order notch at hz (50 or 60 Hz mains), Q of 10
	public class NotchFilter : ChannelFilter
	{
		public NotchFilter(int rate, int hz)
		{
			double w0 = 2.0 * Math.PI * hz / rate;
			double alpha = Math.Sin(w0) / 20.0;
			this.SetCoefficients(1.0, -2.0 * Math.Cos(w0), 1.0, 1.0 + alpha, -2.0 * Math.Cos(w0), 1.0 - alpha);
		}
	}
}
