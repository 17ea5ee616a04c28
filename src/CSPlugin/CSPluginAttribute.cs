/*
 * Declares attributes that plugin classes and methods carry to give localized names, file
 * extensions, menu items, priorities and parameter ranges; CSPluginInfo and the file-drop handler
 * read some of them by reflection.
 */
using System;

namespace CSPlugin
{
    /// <summary>
    /// プラグインがメニュー表示時に多言語化を行うための属性。
    /// 同じ代入対象に複数の属性を代入できるようにするための個別属性です。
    /// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Field, AllowMultiple=true, Inherited=false)]
    public class CSLanguageAttribute : Attribute
    {
        /// <summary>
        /// Null marks the default text; otherwise it is compared exactly with the current UI
        /// culture name, so "en" does not match a culture named "en-US".
        /// </summary>
        public string Language;
        public string Text;
        /// <summary>
        /// 言語指定がない場合
        /// </summary>
        /// <param name="text">指定がないとき</param>
        public CSLanguageAttribute(string text)
        {
            Text = text;
        }
        /// <summary>
        /// 言語指定がある場合
        /// </summary>
        /// <param name="lang">言語名。英語の場合"en"。</param>
        /// <param name="text"></param>
        public CSLanguageAttribute(string lang, string text)
        {
            Language = lang;
            Text = text;
        }
    }

    /// <summary>
    /// プラグインが対応する拡張子。
    /// Importプラグインでのみ使われます。
    /// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple=true, Inherited=false)]
    public class CSExtensionAttribute : Attribute
    {
        /// <summary>
        /// Matched against Path.GetExtension of a dropped file after lowercasing, so it needs the
        /// leading dot and lower case, as in ".txt".
        /// </summary>
        public string Extension;
        public CSExtensionAttribute(string ext)
        {
            Extension = ext;
        }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple=false, Inherited=false)]
    internal class CSMenuItemAttribute : Attribute
    {
        public string menuItem;
        public bool validate;
        public int priority;
        /// <summary>
        /// Fields not set by the chosen constructor keep their defaults: validate false, priority
        /// 0.
        /// </summary>
        public CSMenuItemAttribute(string _menuItem)
        {
            menuItem = _menuItem;
        }
        public CSMenuItemAttribute(string _menuItem, bool _validate)
        {
            menuItem = _menuItem;
            validate = _validate;
        }
        public CSMenuItemAttribute(string _menuItem, bool _validate, int _priority)
        {
            menuItem = _menuItem;
            validate = _validate;
            priority = _priority;
        }
    }

    /// <summary>
    /// プラグインの優先順位。
    /// </summary>
	[System.AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Field, AllowMultiple=false, Inherited=false)]
    public class CSPriorityAttribute : Attribute
    {
        /// <summary>
        /// 初期化メソッド。
        /// </summary>
        /// <param name="p">優先順位。0が通常。</param>
        public CSPriorityAttribute(int p)
        {
            Priority = p;
        }
        /// <summary>
        /// Read for both plugin classes and their Scene methods; where the attribute is absent the
        /// priority is 0.
        /// </summary>
        public int Priority;
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple=false, Inherited=false)]
    public class CSParameterRangeAttribute : Attribute
    {
        /// <summary>
        /// The bounds are kept as the given strings; nothing here parses them.
        /// </summary>
        public CSParameterRangeAttribute(string min, string max)
        {
            Min = min;
            Max = max;
        }
        public string Min;
        public string Max;
    }
}
