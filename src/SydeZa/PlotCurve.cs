/*
 * Samples a smooth curve through control points and looks up positions by fraction of arc length.
 * After SetPoint fills the points, CalcCardinal or CalcBSpline writes the samples into m_curvePos,
 * the running lengths into m_curveLength and length ratios ending at 1 into m_curveRatio.
 * GetPosition turns a 0–1 ratio into a position by searching m_curveRatio, so equal ratio steps
 * cover equal polyline distances.
 */
using System;

namespace SydeZa
{
	class PlotCurve
	{
        int m_numPoint;


        Float3[] m_point;
		int m_accuracy;
		float m_totalLength;
		Float3[] m_curvePos;
		float[] m_curveLength;
        float[] m_curveRatio;

		/// <summary>
		/// Sample arrays get (numPoint − 1)·accuracy + 1 slots; for example, 4 points at accuracy
		/// 10 give 31. With fewer than three points, only a message is logged.
		/// </summary>
		public PlotCurve(int numPoint, int accuracy)
		{
			m_numPoint = numPoint;
			m_point = new Float3[numPoint];
			m_accuracy = accuracy;
			m_totalLength = 0.0f;
			m_curvePos = new Float3[(numPoint - 1) * accuracy + 1];
			m_curveLength = new float[(numPoint - 1) * accuracy];
            m_curveRatio = new float[(numPoint - 1) * accuracy + 1];
			if (numPoint <= 2) {
				System.Console.WriteLine("ERROR! ３ポイント以上しか対応していません。");
			}
		}

		public void SetPoint(int id, Float3 pos)
		{
			m_point[id] = pos;
		}


		/// <summary>
		/// Cardinal spline with tension 0.5: segment f runs from point f to point f+1. At s = 0 the
		/// weights are 0, 1, 0, 0, so each segment starts exactly on its control point.
		/// </summary>
		public void CalcCardinal()
		{
            // total divide count
            int numDev = (m_numPoint - 1) * m_accuracy;

            Float3 v0, v1, v2, v3;
			float factor, tension, p0, p1, p2, p3;
			factor = (float)m_accuracy;
			tension = 0.5f;
			float unitArc = 1.0f / factor;
			for (int f = 0; f < m_numPoint - 1; f++)
			{
				v1 = m_point[f];
				v2 = m_point[f + 1];
                // Missing outer neighbours are extrapolated: v2 + (point f−1 − v1) at the end, and
                // v1 + v3 − v2 at the start.
                if (f + 2 < m_numPoint)
					v3 = m_point[f + 2];
				else
					v3 = v2 + m_point[f-1] - v1; // 一つ後のポイント
                if (f == 0)
					v0 = v1 + v3 - v2; // 一つ前のポイント
				else
					v0 = m_point[f-1];
				for (int t = 0; t < m_accuracy; t++)
				{
					float s = t * unitArc;
					float one_s = 1.0f - s;
					float s_2 = one_s;  // (1-s)^1
					float r_2 = s; // s^1
					p0 = (s_2 * s_2 * s_2 - s_2 * s_2) * tension; // (1-s)^3-(1-s)^2
					p1 = -2.0f * (one_s * one_s * one_s) + 3.0f * (one_s * one_s) + (one_s * one_s * one_s - 2.0f * (one_s * one_s) + one_s) * tension; // -2(1-s)^3+3(1-x)^2+((1-s)^3-2*(1-s)^2+(1-s))*tension
					p2 = -2.0f * (s * s * s) + 3.0f * (s * s) + (s * s * s - 2.0f * (s * s) + s) * tension; // -2s^3+3s^2+(s^3-2s^2+s)*tension
					p3 = (r_2 * r_2 * r_2 - r_2 * r_2) * tension; // s^3-s^2
					m_curvePos[f * m_accuracy + t] = v0 * p0 + v1 * p1 + v2 * p2 + v3 * p3;
				}
			}
			// The inner loop stops short of s = 1, so the final sample is set directly.
			m_curvePos[numDev] = m_point[m_numPoint -1];
			m_totalLength = 0.0f;
			for (int f = 0; f < m_numPoint - 1; f++)
			{
				int idx = f * m_accuracy;
				for (int t = 0; t < m_accuracy; t++)
				{
					float len = (m_curvePos[idx + t + 1] - m_curvePos[idx + t]).Length();
					// Holds the length up to sample i, so the first entry is 0.
					m_curveLength[idx + t] = m_totalLength;
					m_totalLength += len;
				}
            }
			// normalize
			float invLength = 1.0f / m_totalLength;
            for (int f = 0; f < m_numPoint - 1;f++)
            {
                int base_idx = f * m_accuracy;
				for (int t = 0;t < m_accuracy;t++)
				{
					m_curveRatio[base_idx+t] = m_curveLength[base_idx+t] * invLength;
				}
			}
			m_curveRatio[numDev] = 1.0f;
		}


		/// <summary>
		/// Uniform cubic B-spline with weights 1/6, 4/6, 1/6, 0 at s = 0, so inner points are not
		/// hit. The mirrored v0 = 2·v1 − v2 still makes the first sample equal v1.
		/// </summary>
		public void CalcBSpline()
		{
			// Spline
			// total divide count
			int numDev = (m_numPoint-1)*m_accuracy;

			Float3 v0, v1, v2, v3;
			float unitArc = 1.0f / m_accuracy;
			for (int f = 0; f < m_numPoint - 1; f++)
			{
				v1 = m_point[f];
				v2 = m_point[f + 1];
				if (f + 2 < m_numPoint) {
					v3 = m_point[f + 2];
				} else {
					v3 = v2*2.0f - v1;
				}
				if (f == 0) {
					v0 = v1*2.0f - v2;
				} else {
					v0 = m_point[f - 1];
				}
				for (int t = 0; t < m_accuracy; t++)
				{
					float s = t * unitArc;
					float one_s = 1.0f - s;
					float s_2 = 1.0f - s; // (1-s)^1
					float r_2 = 1.0f - one_s; // s^1
					float p0 = s_2 * s_2 * s_2 / 6.0f;
					float p1 = (3.0f * s * s * s - 6.0f * s * s + 4.0f) / 6.0f;
					float p2 = (3.0f * one_s * one_s * one_s - 6.0f * one_s * one_s + 4.0f) / 6.0f;
					float p3 = r_2 * r_2 * r_2 / 6.0f;
					m_curvePos[f * m_accuracy + t] = v0 * p0 + v1 * p1 + v2 * p2 + v3 * p3;
				}
			}
			m_curvePos[numDev] = m_point[m_numPoint -1];
			m_totalLength = 0.0f;
			for (int f = 0; f < m_numPoint - 1; f++)
			{
				int idx = f * m_accuracy;
				for (int t = 0; t < m_accuracy; t++)
				{
					float len = (m_curvePos[idx + t + 1] - m_curvePos[idx + t]).Length();
					m_curveLength[idx + t] = m_totalLength;
					m_totalLength += len;
				}
			}
			// normalize
			float invLength = 1.0f / m_totalLength;
			for (int f = 0; f < m_numPoint - 1;f++)
			{
				int base_idx = f * m_accuracy;
				for (int t = 0;t < m_accuracy;t++)
				{
                    m_curveRatio[base_idx + t] = m_curveLength[base_idx + t] * invLength;
				}
			}
			m_curveRatio[numDev] = 1.0f;
		}



		/// <summary>
		/// Guesses the index as if samples were evenly spread, then walks m_curveRatio until ratio
		/// is bracketed and blends the two samples linearly. Example: curveRes 8 and ratio 0.5
		/// start at index 4; if that entry is 0.45, the walk moves up to the first entry above 0.5.
		/// </summary>
		public Float3 GetPosition(float ratio)
		{
            int curveRes = (m_numPoint - 1) * m_accuracy;
			if (ratio < 0.0f)
			{
				return m_curvePos[0];
			}
			int id = (int)(curveRes * ratio);
			if (id < 0){
				return m_curvePos[0];
			}if (id >= curveRes) {
				return m_curvePos[curveRes];
			}

			if (m_curveRatio[id] < ratio)
			{
				while (id + 1 <= curveRes)
				{
					id++;
					if (m_curveRatio[id] > ratio)
					{
						float curveLength = m_curveRatio[id - 1];
						float curveLength1 = m_curveRatio[id];
						float mixRatio = (ratio - curveLength) / (curveLength1 - curveLength);
						return m_curvePos[id - 1] * (1.0f - mixRatio) + m_curvePos[id] * mixRatio;
					}
				}
				float intr1 = m_curveRatio[id - 1];
				float intr2 = m_curveRatio[id];
				float mix = (ratio - intr1) / (intr2 - intr1);
				return m_curvePos[id - 1] * (1.0f - mix) + m_curvePos[id] * mix;
			}else{
				// Ratio 0 ends here with id 0 and mix 0, returning the first sample.
				while (id - 1 >= 0) {
					id--;
					if (m_curveRatio[id] < ratio)
					{
						float intr1 = m_curveRatio[id];
						float intr2 = m_curveRatio[id+1];
						float mix = (ratio - intr1) / (intr2 - intr1);
						return m_curvePos[id] * (1.0f - mix) + m_curvePos[id + 1] * mix;
					}
				}
				float intr_1 = m_curveRatio[id];
				float intr_2 = m_curveRatio[id+1];
				float mix_ = (ratio - intr_1) / (intr_2 - intr_1);
				return m_curvePos[id] * (1.0f - mix_) + m_curvePos[id + 1] * mix_;
			}
		}
	}
}
