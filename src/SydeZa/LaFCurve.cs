/*
 * A keyframed float curve. Keys are kept sorted by frame and are inserted or replaced through
 * AddKeyFrame. Each key gets an automatic slope from its neighbours unless its Interp is not
 * Default or it is a break key. AddKeyFrame recomputes slopes only around the index it touched,
 * while the parameterless AutoSlope recomputes every eligible key. Evaluation clamps outside the
 * key range, guesses a segment from the frame's position in that range, walks to the bracketing
 * pair and interpolates by the first key's mode.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace SydeZa
{
	public class LaFCurve 
	{
		private List<LaFCurveKey>		m_key = new List<LaFCurveKey>();	// Key Data
		
        // キーを返す
		public List<LaFCurveKey> Keys
		{
		    get
		    {
			   return this.m_key;
		    }
			// Replaces the list outright, with no sorting and no slope update, yet GetValue
			// depends on the keys being in ascending Frame order.
			set
			{
		        this.m_key = value;
			}
		}

        // キーの個数を返す
		public int KeyCount
		{
		    get
		    {
			   return this.m_key.Count;
		    }
		}

        public LaFCurve Clone()
        {
            LaFCurve cp = new LaFCurve();
            // Clones each key, so the copy shares no key objects with this curve.
            foreach (LaFCurveKey key in this.m_key)
            {
                cp.m_key.Add(key.Clone());
            }
            return cp;
       }

		// キーフレームを追加
		public int AddKeyFrame(LaFCurveKey key, bool isOverridable)
		{
			int n = this.m_key.Count;
			// With isOverridable, a key within half a frame of an existing one replaces it in
			// place. For example, a new key at 10.4 replaces one at 10.0, while one at 10.6 is
			// inserted after it instead.
			if (isOverridable)
            {
				for (int i = 0; i < n; ++i)
				{
					if (Mathf.Abs(key.Frame - this.m_key[i].Frame) <= 0.5f)
					{
						this.m_key[i] = key;
                        // 既に用意されていたキーを置き換えて自動スロープ演算を経由
                        this.AutoSlope(i);
						return i;
					}
				}
			}
            // Otherwise the key goes before the first key with a strictly greater frame, keeping
            // ascending order. A key with an equal frame therefore lands after existing keys on
            // that frame.
            for (int i = 0; i < n; ++i)
		    {
				if (key.Frame < this.m_key[i].Frame)
				{
					// exist large key. insert!
            		this.m_key.Insert(i, key);
                    // 挿入したキーから前後のキーに影響があるため波及的に自動スロープ演算する
                    this.AutoSlope(i);
					return i;
				}
	 		}
            // add last key
            this.m_key.Add(key);
            // 末尾に追加したキーからから前に波及的に自動スロープ演算を実行
            this.AutoSlope(n);
            // n is the count before the append, which is now the index of the new last key.
            return n;
	 	}

        /**
        * キーの自動スロープをかける
        * 指定した i 番目のキーのスロープを前後のキーから計算する。
        *
        * @param[in,out] keys スロープセットをするキーのリスト
        * @param[in] i       何番目のキーにスロープセットするか指定する
        */
        private void autoSlopeInner( List<LaFCurveKey> keys , int i )
        {
            // At the first key only RightSlope is zeroed, and at the last key only LeftSlope; the
            // other slope of each end key is left unchanged. A single-key curve takes the first
            // branch.
            if (i == 0)
            {
                // 先頭位置の右側スロープをクリア
                keys[i].RightSlope = 0f;
            }
            else if (i == (keys.Count - 1))
            {
                // 末端位置の左側スロープをクリア
                keys[i].LeftSlope = 0f;
            }
            else
            {
                // キー参照系変数
                float LeftValue = keys[i - 1].Value;
                float RightValue = keys[i + 1].Value;
                float MidValue = keys[i].Value;
                // キー間隔
                float total = keys[i + 1].Frame - keys[i - 1].Frame;//S1 - S2
                float length1 = keys[i].Frame - keys[i - 1].Frame;//S - S2
                float length2 = keys[i + 1].Frame - keys[i].Frame;//S1 - S
                float s = 0;
                // Any interval at or near zero, such as two keys on one frame, leaves s at 0 so
                // nothing is divided by it.
                if( total > 1e-5f && length1 > 1e-5f && length2 > 1e-5f )
                {
                    // スロープ演算
                    float buf1 = (MidValue - LeftValue) / length1;      // 左側スロープ仮演算
                    // s stays 0 unless both segments rise or both fall. Next to a flat segment
                    // minabs is 0, so the clamp gives 0 too. Otherwise the secant through the
                    // neighbours is clamped to the gentler segment slope. For example, keys (0,0),
                    // (10,5), (20,20) give 0.5 and 1.5 with secant 1, so s = 0.5.
                    float buf2 = (RightValue - MidValue) / length2;     // 右側スロープ仮演算
                    // 演算スロープ絶対値の小さい方を『正負維持側』とする
                    float minabs = Mathf.Min( Mathf.Abs(buf1) , Mathf.Abs(buf2) );
                    // 左右のスロープの正負が一致する場合のみ
                    if( Mathf.Abs(Mathf.Sign(buf1) - Mathf.Sign(buf2)) < 1e-5f )
                    {
                        // 正負が維持されるよう絶対値の範囲をクリッピング
                        s = Mathf.Clamp( (RightValue - LeftValue) / total , -minabs , minabs );
                    }
                }
                // Both sides get the same slope, so an auto key has no kink.
                keys[i].LeftSlope = keys[i].RightSlope = s;
            }
        }

        public void AutoSlope( int keyID )
        {
            // Covers keyID and its two neighbours, clipped to the list bounds, because an auto
            // slope depends only on the adjacent keys. For example, keyID 0 in a five-key curve
            // updates indices 0 and 1.
            for( int i = Mathf.Max( 0 , keyID-1 ) , n = this.KeyCount ; i < Mathf.Min( keyID+2 , n ) ; ++i )
            {
                // 自動スロープ対象以外は何もしない
                if (m_key[i].Interp != FCurveInterpolation.Default) continue;
                // ブレークキーは何もしない
                if (m_key[i].BreakKey) continue;
                // フック実行
                autoSlopeInner( this.m_key , i );
            }
        }

        /// <summary>
        /// Recomputes every eligible key, for example after the list was replaced through Keys.
        /// </summary>
        public void AutoSlope()
        {
            for (int i = 0; i < m_key.Count; ++i )
            {
                // 自動スロープ対象以外は何もしない
                if (m_key[i].Interp != FCurveInterpolation.Default) continue;
                // ブレークキーは何もしない
                if (m_key[i].BreakKey) continue;
                // フック実行
                autoSlopeInner( this.m_key , i );
            }
        }

        public float GetValue(float frame)
        {
            int n = m_key.Count;
            // An empty curve gives 0. Frames at or before the first key, or at or after the last,
            // hold that key's value, so a one-key curve is constant.
            if (n == 0) return 0.0f;
            if (m_key[0].Frame >= frame) return m_key[0].Value;
            if (m_key[n-1].Frame <= frame) return m_key[n-1].Value;
            float ff = (frame - m_key[0].Frame) / (m_key[n-1].Frame - m_key[0].Frame);
            // Guesses the segment from the frame's fraction of the whole span. For example, with
            // keys at 0, 10, 20, 30 and frame 15, ff = 0.5 and i = 2. The key at 20 is not below
            // 15, so the walk steps back to i = 1.
            int i = Mathf.Min(n-1, (int)(n * ff));
            // Walks forward or back until key i is the last key at or before frame, so keys i and
            // i+1 bracket it.
            if (m_key[i].Frame < frame)
            {
                for (; i < n; ++i)
                {
                    if (m_key[i+1].Frame > frame)
                        break;
                }
            }
            else
            {
                for (; i > 0; --i)
                {
                    if (m_key[i].Frame <= frame)
                        break;
                }
            }
            switch (m_key[i].Interp)
            {
                case FCurveInterpolation.Default:
                case FCurveInterpolation.Hermite:
                    // Default and Hermite both use a cubic Hermite curve. Key i contributes its
                    // value and right slope, key i+1 its value and left slope, and A runs 0 to 1
                    // across the segment. Slopes are in value per frame because they are
                    // multiplied by F1. At A = 0 the result is a1; at A = 1, sl1 is 0 and sl2 is
                    // a2 - a1, giving a2.
                    float f1 = m_key[i].Frame;
                    float f2 = m_key[i+1].Frame;
                    float f3 = frame;
                    float F = f2 - f1;
                    float F1 = f3 - f1;
                    float A = F1 / F;
                    float AA = A - 1.0f;
                    
                    float a1 = m_key[i].Value;
                    float sl = m_key[i].RightSlope;
                    float a2 = m_key[i+1].Value;
                    float sr = m_key[i+1].LeftSlope;
    
                    float sl1 = (A*sr + AA*sl) * AA * F1;
                    float sl2 = A*A * (AA + AA - 1.0f) * (a1 - a2);
                    return a1 + sl1 + sl2;
                // Holds key i's value until the next key.
                case FCurveInterpolation.Constant: return m_key[i].Value;
                // Straight interpolation: for example, keys (10,2) and (20,6) at frame 15 give 4.
                case FCurveInterpolation.Linear: return Mathf.Lerp(m_key[i].Value, m_key[i + 1].Value, (frame - m_key[i].Frame) / (m_key[i + 1].Frame - m_key[i].Frame));
                default: return 0.0f;
            }
        }
		
		public float GetValue(float frame, ref string tag)
        {
            int n = m_key.Count;
            if (n == 0) return 0.0f;
            // Mirrors the untagged GetValue step by step and also reports the Tag of the key that
            // holds or starts the segment. With no keys, tag is left unchanged.
            if (m_key[0].Frame >= frame) { tag = m_key[0].Tag; return m_key[0].Value; }
            if (m_key[n-1].Frame <= frame) { tag = m_key[n-1].Tag; return m_key[n-1].Value; }
            float ff = (frame - m_key[0].Frame) / (m_key[n-1].Frame - m_key[0].Frame);
            int i = Mathf.Min(n-1, (int)(n * ff));
            if (m_key[i].Frame < frame)
            {
                for (; i < n; ++i)
                {
                    if (m_key[i+1].Frame > frame)
                        break;
                }
            }
            else
            {
                for (; i > 0; --i)
                {
                    if (m_key[i].Frame <= frame)
                        break;
                }
            }
            // The tag comes from the segment's starting key even when frame lies close to the next
            // key.
            tag = m_key[i].Tag;
            switch (m_key[i].Interp)
            {
                case FCurveInterpolation.Default:
                case FCurveInterpolation.Hermite:
                    float f1 = m_key[i].Frame;
                    float f2 = m_key[i+1].Frame;
                    float f3 = frame;
                    float F = f2 - f1;
                    float F1 = f3 - f1;
                    float A = F1 / F;
                    float AA = A - 1.0f;
                    
                    float a1 = m_key[i].Value;
                    float sl = m_key[i].RightSlope;
                    float a2 = m_key[i+1].Value;
                    float sr = m_key[i+1].LeftSlope;
    
                    float sl1 = (A*sr + AA*sl) * AA * F1;
                    float sl2 = A*A * (AA + AA - 1.0f) * (a1 - a2);
                    return a1 + sl1 + sl2;
                case FCurveInterpolation.Constant: return m_key[i].Value;
                case FCurveInterpolation.Linear: return Mathf.Lerp(m_key[i].Value, m_key[i + 1].Value, (frame - m_key[i].Frame) / (m_key[i + 1].Frame - m_key[i].Frame));
                default: return 0.0f;
            }
        }     

        /**
        * 指定した時間の値を前後のキーから補間して返す
        * @param prevKey 時間の小さいキーを指定する。
        * @param nextKey 時間の大きいキーを指定する。
        * @param fTime 時間
        * @return 補間した値を返す。
        */
        private static float Eval( LaFCurveKey prevKey, LaFCurveKey nextKey, float fTime )
        {
            // Same Hermite expression as GetValue, taking the two bracketing keys directly.
            float fSpan = nextKey.Frame - prevKey.Frame;
            float fLeft = fTime - prevKey.Frame;
            float k = fLeft / fSpan;
            float n = k-1f;
            
            float h0 = prevKey.Value;
            float t0 = prevKey.RightSlope;
            float t1 = nextKey.LeftSlope;
            float h1 = nextKey.Value;
            
            return h0 + ((k * t1) + ((n) * t0)) * (n) * (fLeft) + (k*k) * (n + n - 1) * (h0 - h1);
        }

		/// <summary>
		/// Edits take effect in place because keys are class instances. Slopes take only the scale,
		/// since an offset does not change steepness. For example, scale 2 and offset 1 turn value
		/// 3 with slope 0.5 into value 7 with slope 1.
		/// </summary>
		public void ScaleOffset(float scale, float offset)
		{
			for (int i = 0; i < m_key.Count; ++i)
			{
				LaFCurveKey key = m_key[i];
				key.Value = key.Value * scale + offset;
				key.LeftSlope  *= scale;
				key.RightSlope *= scale;
			}
		}

        public class LaFCurveKey 
        {
            /// <summary>
            /// Only keys left at Default receive automatic slopes; Hermite keys interpolate the
            /// same way but keep their own slopes.
            /// </summary>
            public FCurveInterpolation	Interp;					// Default, Hermite, Constant, Linear
            public float Frame;
		    public float Value;
		    public float LeftSlope;
		    public float RightSlope;
            /// <summary>
            /// AutoSlope skips break keys, so their slopes stay as set.
            /// </summary>
            public bool BreakKey;
            /// <summary>
            /// Reported by the tagged GetValue for the segment this key starts.
            /// </summary>
            public string Tag;

            public LaFCurveKey()
            {
            }

            /// <summary>
            /// Starts as Default with zero slopes, so an added key has its slopes computed by
            /// AddKeyFrame.
            /// </summary>
            public LaFCurveKey( float frame, float value )
            {
                this.Frame = frame;
                this.Value = value;
                this.Interp = FCurveInterpolation.Default;
                this.LeftSlope = 0f;
                this.RightSlope = 0f;
                this.BreakKey = false;
                this.Tag = null;
            }
            
            public LaFCurveKey Clone()
            {
            	LaFCurveKey cp = new LaFCurveKey();
            	
            	cp.Interp		= this.Interp;
            	cp.Frame		= this.Frame;
            	cp.Value		= this.Value;
				cp.LeftSlope	= this.LeftSlope;
				cp.RightSlope	= this.RightSlope;
				cp.BreakKey		= this.BreakKey;
            	cp.Tag			= this.Tag;
            	
            	return cp;
            }
        }
	}    
}
