/*
 * Describes one textured quad for a batched mesh: a center-based rectangle with a separate scale,
 * a depth z, a roll angle in degrees, a color and a UV rectangle. The UV helpers pick a cell from
 * a grid texture, or a pixel rectangle given from its top-left, and inset the UVs by half a texel
 * while halfPixel is set. The corner helpers place the scaled rectangle by any of nine anchor
 * points. The point-to-UV helpers map a position into the unrotated scaled rectangle for hit
 * tests.
 */
using UnityEngine;

namespace SydeZa {
	public class ActionGUI {
		#region property
		
		private Rect pos;
		public Rect uv = new Rect(0, 0, 1, 1);
		public float z;
		public float roll;
		public Vector2 Position {
			get {
				return pos.center;
			}
			set {
				pos.center = value;
			}
		}
		public float Width {
			get {
				return pos.width;
			}
		}
		public float Height {
			get {
				return pos.height;
			}
		}
		public Vector2 Size {
			get {
				Vector2 v = Vector2.zero;
				v.x = pos.width;
				v.y = pos.height;
				return v;
			}
			set  {
				pos.width = value.x;
				pos.height = value.y;
			}
		}
		
		private Vector2 scale = Vector2.one;
		public Vector2 Scale {
			get {
				return scale;
			}
			set {
				scale = value;
			}
		}
		public float ScaleX {
			get {
				return scale.x;
			}
			set {
				scale.x = value;
			}
		}
		public float ScaleY {
			get {
				return scale.y;
			}
			set {
				scale.y = value;
			}
		}
		/// <summary>
		/// The column comes from c % 3 (0 moves left, 1 stays, 2 moves right) and the row from c /
		/// 3 (0 adds half the scaled height, 2 subtracts it), so y grows upward; roll is ignored.
		/// With a zero scale every corner equals the center.
		/// </summary>
		public Vector2 GetCorner(Corner c)  {
			int x = (int)c % 3;
			int y = (int)c / 3;
			Vector2 v = pos.center;
			switch (x) {
				case 0:
					v.x -= pos.width * 0.5f * scale.x;
					break;
				case 2:
					v.x += pos.width * 0.5f * scale.x;
					break;
			}
			switch (y) {
				case 0:
					v.y += pos.height * 0.5f * scale.y;
					break;
				case 2:
					v.y -= pos.height * 0.5f * scale.y;
					break;
			}
			return v;
		}
		/// <summary>
		/// Inside this method pos is the parameter. The center moves by the offset between the
		/// MiddleCenter point and the chosen corner of the scaled rectangle, so that corner lands
		/// on pos.
		/// </summary>
		public void SetCorner(Corner c, Vector2 pos) {
			Position = GetCorner(Corner.MiddleCenter) - GetCorner(c) + pos;
		}
		public float ScaledWidth {
			get {
				return pos.width * scale.x;
			}
		}
		public float ScaledHeight {
			get {
				return pos.height * scale.y;
			}
		}
		
		#endregion
		
		/// <summary>
		/// Texture UV setup
		/// </summary>
		public int TexWidth;
		public int TexHeight;
		private int numU;
		private int numV;
		private Vector2 SizeUV;
		
		private static bool halfPixel = true;
		
		public Color32 Color = new Color32(255, 255, 255, 255);
		
		/// <summary>
		/// Treats the texture as a grid of w by h cells. Example: a 256 by 256 texture with 64 by
		/// 64 cells gives numU 4 and SizeUV 0.25, and the half-texel inset makes uv.width 0.25 -
		/// 1/256.
		/// </summary>
		public void SetupUV(int texWidth, int texHeight, int w, int h) {
			TexWidth = texWidth;
			TexHeight = texHeight;
			numU = texWidth / w;
			numV = texHeight / h;
			SizeUV.x = (float)w / texWidth;
			SizeUV.y = (float)h / texHeight;
			uv.width = SizeUV.x;
			uv.height = SizeUV.y;
			if (halfPixel) {
				uv.width -= 1.0f / texWidth;
				uv.height -= 1.0f / texHeight;
			}
		}
		
		/// <summary>
		/// Picks cell i row by row, starting from the top of the texture. In the example above, i =
		/// 5 gives uv.x 0.25 and uv.y 1 - 0.25 * 2 = 0.5, each then shifted by half a texel. Leaves
		/// the UVs unchanged until SetupUV has set a cell count above zero.
		/// </summary>
		public void SetUVAnim(int i) {
			if (numU <= 0||numV <= 0) return;
			uv.x = SizeUV.x * (i % numU);
			uv.y = 1.0f - SizeUV.y * (1 + i / numU);
			if (halfPixel) {
				uv.x += 0.5f / TexWidth;
				uv.y += 0.5f / TexHeight;
			}
		}
		
		public void SetUVPixel(Texture2D tex, float x, float y, float w, float h) {
			// x, y : left up
			float u = 1.0f / tex.width;
			float v = 1.0f / tex.height;
			if (halfPixel) {
				uv.x = (x + 0.5f) * u;
				uv.y = 1.0f - (y - 0.5f + h) * v;
				uv.width = (w - 1) * u;
				uv.height = (h - 1) * v;
			} else {
				uv.x = x * u;
				uv.y = 1.0f - (y + h)* v;
				uv.width = w * u;
				uv.height = h * v;
			}
		}
		
		/// <summary>
		/// Ignores roll. If the scaled size is zero, the division yields infinity or NaN, so IsOn
		/// reports false for a quad hidden by a zero scale.
		/// </summary>
		public Vector2 GetSpritePosToUV(Vector2 spritePos) {
			Vector2 uv = Vector2.zero;
			Vector2 c = GetCorner(Corner.LeftBottom);
			uv.x = (spritePos.x - c.x) / ScaledWidth;
			uv.y = (spritePos.y - c.y) / ScaledHeight;
			return uv;
		}
		
		public bool IsOn(Vector2 spritePos) {
			Vector2 uv = GetSpritePosToUV(spritePos);
			if (0 <= uv.x && uv.x <= 1 && 0 <= uv.y && uv.y <= 1) return true;
			return false;
		}
		
		/// <summary>
		/// scale widens the accepted range as a fraction of the rectangle; 0.5 accepts -0.5 to 1.5
		/// on each axis.
		/// </summary>
		public bool IsOnWide(Vector2 spritePos, float scale) {
			Vector2 uv = GetSpritePosToUV(spritePos);
			if (-scale <= uv.x && uv.x <= 1+scale && -scale <= uv.y && uv.y <= 1+scale) return true;
			return false;
		}
		
		public Vector2 GetUVToSpritePos(Vector2 uv) {
			Vector2 spritePos = Vector2.zero;
			Vector2 c = GetCorner(Corner.LeftBottom);
			spritePos.x = uv.x * ScaledWidth + c.x;
			spritePos.y = uv.y * ScaledHeight + c.y;
			return spritePos;	
		}
	}

}
