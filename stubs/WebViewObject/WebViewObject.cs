// Stand-in for the third-party web-view plug-in's WebViewObject: nothing is shown; it keeps and
// logs what it is told.
using System;
using UnityEngine;

/// <summary>
/// Init ignores its callback here, so no page message ever reaches it, unlike the plug-in.
/// </summary>
public class WebViewObject : MonoBehaviour
{
    public string url;
    public int marginLeft, marginTop, marginRight, marginBottom;
    public bool visibility;

    public void Init(Action<string> cb)
    {
        Debug.Log("WebViewObject " + name + ": Init");
    }

    public void LoadURL(string url)
    {
        this.url = url;
        Debug.Log("WebViewObject " + name + ": LoadURL " + url);
    }

    public void SetMargins(int left, int top, int right, int bottom)
    {
        marginLeft = left;
        marginTop = top;
        marginRight = right;
        marginBottom = bottom;
        Debug.Log("WebViewObject " + name + ": SetMargins " + left + " " + top + " " + right + " " + bottom);
    }

    public void SetVisibility(bool v)
    {
        visibility = v;
        Debug.Log("WebViewObject " + name + ": SetVisibility " + v);
    }
}
