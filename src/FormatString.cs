/*
 * Wraps the text typed into an on-screen text area so that the attached GUIText fits the screen
 * width. OnGUI rewraps the raw input every frame, so inserted line breaks never accumulate.
 * FormatGuiTextArea wraps by measuring the GUIText's screen rect for each candidate line.
 */
using UnityEngine;

public class FormatString : MonoBehaviour {
	//--------------------
	// フィールド
	//--------------------
	// 入力テキスト
	private string m_strText = string.Empty;

	//--------------------
	// 関数
	//--------------------

	/// <summary>
	/// Viewportサイズ最大幅で文字列を切り出して丸めます
	/// </summary>
	/// <param name="guiText">文字列を切り出して丸めるテキスト</param>
	/// <param name="maxAreaWidth">最大幅Screenスケール</param>
	/// <returns>レイアウトされたguiTextのcollider.bounds</returns>
	public static Rect FormatGuiTextArea(GUIText guiText, float maxAreaWidth)
	{
		// 半角スペースで文字列を配列に切り分ける
		string[] separate_strs = guiText.text.Split(' ');
		string format_str = string.Empty;

		Rect textBounds = new Rect();
		for (int i = 0; i < separate_strs.Length; i++) {
			// 半角スペースを加えた文字列を確認するために
			// smptyの場合は要らないですが、
			// カーニングが変るだろうし
			guiText.text = format_str + separate_strs[i] + " ";
			textBounds = guiText.GetScreenRect();

			// 文字幅が超えたら次の行に回す
			if (textBounds.width > maxAreaWidth) {
				// 分割文字列の再チェック
				string separate_str = separate_strs[i];
				// The overflowing word goes to a new line and is measured on its own.
				guiText.text = separate_str;
				textBounds = guiText.GetScreenRect();


				// A word too wide even alone is cut into the longest prefixes that fit, each at
				// least one character and each on its own line.
				while (textBounds.width > maxAreaWidth) {
					int formatLen = separate_str.Length - 1;
					for (; formatLen >= 1; formatLen--) {
						// 1つ文字を減らして表示の長さを確認する
						guiText.text = separate_str.Substring(0, formatLen);
						textBounds = guiText.GetScreenRect();

						// 文字幅に収まったらbreak
						if (textBounds.width <= maxAreaWidth) {
							break;
						}
					}

					formatLen = formatLen <= 0 ? 1 : formatLen;
					format_str += (format_str.Length > 0 ? "\n" : "") + separate_str.Substring(0, formatLen);

					// 切り出した文字以外を再計算
					separate_str = separate_str.Substring(formatLen);
					guiText.text = separate_str;
					textBounds = guiText.GetScreenRect();
				}
				format_str += (format_str.Length > 0 ? "\n" : "") + separate_str + " ";		// 端数
			} else {
				// The word fit, so the measured candidate becomes the accumulated text.
				format_str = guiText.text;
			}
		}


		guiText.text = format_str;
		// This is the rect of the last measurement, not necessarily that of the final wrapped
		// text.
		return textBounds;
	}


	void OnGUI() {
		m_strText = GUI.TextArea(new Rect(0,0, Screen.width, 100), m_strText);
		guiText.text = m_strText;
		FormatGuiTextArea(guiText, Screen.width);
	}


	void Start ()
	{
		gameObject.AddComponent<GUIText>();
	}

	// Update is called once per frame
	void Update ()
	{
	
	}
}
