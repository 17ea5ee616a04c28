/*
 * Describes a plugin type found by reflection: its display names, priority, kind and file
 * extensions, plus each public method that takes a single Scene argument as a CSPluginMethod. The
 * constructor reads all of this from the type's attributes and interfaces. The plugin object
 * itself is created only when Instance is first read.
 */
using System;
using System.Collections.Generic;
using CSInterface;
using System.Threading;

namespace CSPlugin
{
    public class CSPluginMethod
    {
        public string MethodName;
        public string MenuName;
        public string MenuLangName;
        public int Priority;
    }


    public class CSPluginInfo
    {
		public Type                  ClassType;
        public String                PluginName;
        public String                PluginLangName;
        public CSPluginType          PluginType;
        public int Priority = 0;

        public CSExtensionAttribute[] Extensions;
		public List<CSPluginMethod>  Methods = new List<CSPluginMethod>();

        private CSPluginBase _instance;
        public CSPluginBase Instance { 
            get {
                if (_instance == null)
                {
					// Created on first access through a public parameterless constructor; if the
					// type is not a CSPluginBase the cast yields null, and creation is tried again
					// on the next read.
					_instance = Activator.CreateInstance(ClassType) as CSPluginBase;
				}
                return _instance; 
			}
		}

        public CSPluginInfo(Type t)
        {
            ClassType = t;
            // Get Plugin name.
            CSLanguageAttribute[] classLang = Attribute.GetCustomAttributes(t, typeof(CSLanguageAttribute)) as CSLanguageAttribute[];
            if(classLang != null)
            {
				// PluginName starts as the type name, and an attribute without a language replaces
				// it. An attribute matching the UI culture sets PluginLangName, which otherwise
				// falls back to PluginName. With ("Mirror") and ("fr-FR","Miroir"), an fr-FR UI
				// shows Miroir and every other UI shows Mirror.
				PluginName = t.Name;
                foreach(var cl in classLang)
                {
					if (cl.Language == Thread.CurrentThread.CurrentUICulture.Name) PluginLangName = cl.Text;
                    if (cl.Language == null) PluginName = cl.Text;
				}
                if (PluginLangName == null) PluginLangName = PluginName;
			}
            // Get Plugin Priority.
            CSPriorityAttribute classPrio = Attribute.GetCustomAttribute(t, typeof(CSPriorityAttribute)) as CSPriorityAttribute;
            Priority = 0;
            if (classPrio != null) Priority = classPrio.Priority;
            
            // Get Plugin info
            if (t.GetInterface("CSImportPlugin") != null)
            {
				PluginType = CSPluginType.Import;
            }
            else if (t.GetInterface("CSExportPlugin") != null)
            {
				PluginType = CSPluginType.Export;
            }
            else if (t.GetInterface("CSPersistentPlugin") != null)
            {
                PluginType = CSPluginType.Persistent;
            }
            else if (t.GetInterface("CSMenuCommandPlugin") != null)
            {
				PluginType = CSPluginType.MenuCommand;
			}
            Extensions = Attribute.GetCustomAttributes(t, typeof(CSExtensionAttribute)) as CSExtensionAttribute[];

			// Get methods which 1 args.
			var methods = t.GetMethods();
            foreach (var m in methods)
            {
                // GetMethods lists only public members, inherited and static ones included; static
                // methods pass because only virtual methods are excluded. The parameter type is
                // matched by name alone.
                if (m.IsPublic && !m.IsVirtual && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.Name == "Scene")
                {
                    var plugM = new CSPluginMethod();
                    plugM.MethodName = m.Name;
					Methods.Add(plugM);

                    var langs = Attribute.GetCustomAttributes(m, typeof(CSLanguageAttribute)) as CSLanguageAttribute[];
                    if (langs != null)
                    {
                        foreach (var l in langs)
                        {
                            if (l.Language == Thread.CurrentThread.CurrentUICulture.Name) plugM.MenuLangName = l.Text;
                            if (l.Language == null) plugM.MenuName = l.Text;
                        }
                        if (plugM.MenuName == null) plugM.MenuName = m.Name;
                        if (plugM.MenuLangName == null) plugM.MenuLangName = plugM.MenuName;
					}
                    var prio = Attribute.GetCustomAttribute(m, typeof(CSPriorityAttribute)) as CSPriorityAttribute;
                    if (prio != null) plugM.Priority = prio.Priority;
                }
            }
        }
    }
}
