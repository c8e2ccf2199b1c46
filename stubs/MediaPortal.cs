// Stand-in for the MediaPortal host: only what the plug-in and the example call.
// There is no renderer: activating a window prints its controls, and a dialog prints its text.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

namespace MediaPortal.GUI.Library
{
    public interface ISetupForm
    {
        string PluginName();
        string Description();
        string Author();
        void ShowPlugin();
        bool CanEnable();
        int GetWindowId();
        bool DefaultEnabled();
        bool HasSetup();
        bool GetHome(out string strButtonText, out string strButtonImage, out string strButtonImageFocus, out string strPictureImage);
    }

    public class SkinControlAttribute : Attribute
    {
        public readonly int ID;

        public SkinControlAttribute(int id)
        {
            ID = id;
        }
    }

    public class GUIControl
    {
        public int GetID;
    }

    public class GUIButtonControl : GUIControl
    {
    }

    public class GUIListItem
    {
        public readonly string Label;

        public GUIListItem(string label)
        {
            Label = label;
        }
    }

    public class GUIListControl : GUIControl
    {
        public readonly List<GUIListItem> Items = new List<GUIListItem>();

        public void Add(GUIListItem item)
        {
            Items.Add(item);
        }

        public void Clear()
        {
            Items.Clear();
        }
    }

    public class Action
    {
        public enum ActionType
        {
            ACTION_MOUSE_CLICK
        }
    }

    public static class GUIGraphicsContext
    {
        /// <summary>The skin folder.</summary>
        public static string Skin;
    }

    public class GUIWindow
    {
        public enum Window
        {
            WINDOW_DIALOG_OK = 2002
        }

        internal readonly List<GUIControl> controls = new List<GUIControl>();
        int _id;

        public virtual int GetID
        {
            get { return _id; }
            set { _id = value; }
        }

        public virtual bool Init()
        {
            return true;
        }

        /// <summary>
        /// Reads the skin file, creates its controls and hands each to the field marked with its id.
        /// </summary>
        public bool Load(string skinFileName)
        {
            XmlDocument skin = new XmlDocument();
            try
            {
                skin.Load(skinFileName);
            }
            catch (Exception)
            {
                return false;
            }
            foreach (XmlNode node in skin.SelectNodes("/window/controls/control"))
            {
                GUIControl control = node["type"].InnerText == "listcontrol" ? new GUIListControl() : (GUIControl)new GUIButtonControl();
                control.GetID = int.Parse(node["id"].InnerText);
                controls.Add(control);
            }
            foreach (FieldInfo field in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                foreach (SkinControlAttribute attribute in field.GetCustomAttributes(typeof(SkinControlAttribute), true))
                {
                    field.SetValue(this, controls.Find(c => c.GetID == attribute.ID));
                }
            }
            return true;
        }

        protected internal virtual void OnPageLoad()
        {
        }

        protected internal virtual void OnClicked(int controlId, GUIControl control, Action.ActionType actionType)
        {
        }
    }

    public static class GUIWindowManager
    {
        static readonly Dictionary<int, GUIWindow> windows = new Dictionary<int, GUIWindow>();

        public static int ActiveWindow;

        public static void Add(GUIWindow window)
        {
            windows[window.GetID] = window;
        }

        public static GUIWindow GetWindow(int windowId)
        {
            return windows[windowId];
        }

        /// <summary>
        /// Opens the window and prints each of its controls, lists with their items.
        /// </summary>
        public static void ActivateWindow(int windowId)
        {
            GUIWindow window = windows[windowId];
            ActiveWindow = windowId;
            window.OnPageLoad();
            Console.WriteLine("Window {0}", windowId);
            foreach (GUIControl control in window.controls)
            {
                GUIListControl list = control as GUIListControl;
                Console.WriteLine("  {0} {1}", control.GetID, list == null ? "button" : "list: " + String.Join(", ", list.Items.ConvertAll(item => item.Label)));
            }
        }

        /// <summary>
        /// Clicks the control with this id in the active window.
        /// </summary>
        public static void SendClick(int controlId)
        {
            GUIWindow window = windows[ActiveWindow];
            window.OnClicked(controlId, window.controls.Find(c => c.GetID == controlId), Action.ActionType.ACTION_MOUSE_CLICK);
        }
    }
}

namespace MediaPortal.Dialogs
{
    using MediaPortal.GUI.Library;

    public class GUIDialog : GUIWindow
    {
        protected string heading, text;

        public void SetHeading(string strHeading)
        {
            heading = strHeading;
        }

        /// <summary>
        /// Only prints and returns at once, whereas MediaPortal's DoModal keeps the dialog open
        /// until the user closes it.
        /// </summary>
        public void DoModal(int parentId)
        {
            Console.WriteLine("[{0}]{1}{2}", heading, Environment.NewLine, text);
        }
    }

    public class GUIDialogOK : GUIDialog
    {
        readonly string[] lines = new string[3];

        public GUIDialogOK()
        {
            GetID = (int)Window.WINDOW_DIALOG_OK;
        }

        public void SetLine(int line, string strLine)
        {
            lines[line - 1] = strLine;
            text = String.Join(Environment.NewLine, lines).TrimEnd();
        }
    }

    public class GUIDialogText : GUIDialog
    {
        public GUIDialogText()
        {
            GetID = 7900;
        }

        public void SetText(string strText)
        {
            text = strText;
        }
    }
}
