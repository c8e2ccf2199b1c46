/*
 * Runs as a MediaPortal plugin window that restores remembered network drive mappings. Init starts
 * a background thread that does one reconnect pass at once and arms a static five-minute timer for
 * further passes. Each pass lists remembered disk connections through WNetOpenEnum and
 * WNetEnumResource, keyed by local drive name. It compares them against the drives _netDrive
 * reports as mapped and asks _netDrive to map each missing one. A pass that finds nothing missing
 * sets stopRecheck, which turns the timer off at its next tick. The window shows the same
 * comparison as connected or disconnected rows and offers buttons to reconnect or show status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;
using MediaPortal.GUI.Library;
using MediaPortal.Dialogs;
using System.Timers;
using System.Threading;
using NDR_Log;

namespace NetworkDriveReconnector
{
    public class ReconnectorPlugin : GUIWindow, ISetupForm
    {

        /// <summary>
        /// Constructing this instance clears the logger's shared repetition cache each time a
        /// plugin object is created; logging itself goes through static methods.
        /// </summary>
        NDR_Log_core NDR_Log = new NDR_Log_core();
        /// <summary>
        /// Used from both the timer thread and the GUI thread; the mapping steps lock on it so
        /// their property settings don't mix.
        /// </summary>
        aejw.cNetworkDrive _netDrive = new aejw.cNetworkDrive();
        public int _pluginID = 6998756;
        /// <summary>
        /// When false, Logdebug drops Debug messages but still writes Error messages.
        /// </summary>
        public bool DEBUG = true;
        /// <summary>
        /// Set by a reconnect pass that finds no unmapped drive and never reset in this class, so
        /// the timer stops at its next tick and stays off; button-driven reconnects still run.
        /// </summary>
        public bool stopRecheck = false;
        /// <summary>
        /// Static, so every instance shares one reference; each starterthread run assigns a new
        /// timer to it.
        /// </summary>
        private static System.Timers.Timer checkTimer;

        /// <summary>
        /// Reads the next batch of entries from an open enumeration handle into lpBuffer; lpcCount
        /// of -1 asks for as many as fit, and on return holds the number actually written.
        /// </summary>
        [DllImport("MPR.dll", EntryPoint = "WNetEnumResource", CharSet = CharSet.Auto)]
        static extern int WNetEnumResource(
          IntPtr hEnum,
          ref int lpcCount,
          IntPtr lpBuffer,
          ref int lpBufferSize
        );

        /// <summary>
        /// Opens an enumeration handle; lpNetResource is null to start at the top level, or a
        /// container entry to enumerate beneath it.
        /// </summary>
        [DllImport("MPR.dll", EntryPoint = "WNetOpenEnum", CharSet = CharSet.Auto)]
        static extern int WNetOpenEnum(
            RESOURCE_SCOPE dwScope,
            RESOURCE_TYPE dwType,
            RESOURCE_USAGE dwUsage,
            [In, MarshalAs(UnmanagedType.AsAny)]
          object lpNetResource,
            out IntPtr lphEnum
        );

        [DllImport("MPR.dll", EntryPoint = "WNetCloseEnum", CharSet = CharSet.Auto)]
        static extern int WNetCloseEnum(IntPtr hEnum);


        /// <summary>
        /// Represents all info about a resource.
        /// </summary>
        public struct NetResource
        {
            /// <summary>
            /// Field order and string marshalling follow the native NETRESOURCE layout, which
            /// Marshal.PtrToStructure and Marshal.SizeOf rely on when walking the enumeration
            /// buffer.
            /// </summary>
            public RESOURCE_SCOPE dwScope;
            public RESOURCE_TYPE dwType;
            public RESOURCE_DISPLAYTYPE dwDisplayType;
            public RESOURCE_USAGE dwUsage;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpLocalName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpRemoteName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpComment;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpProvider;
        };

        /// <summary>
        /// Determines the scope of the enumeration to be performed.
        /// </summary>
        public enum RESOURCE_SCOPE : uint
        {
            RESOURCE_CONNECTED = 0x00000001,
            RESOURCE_GLOBALNET = 0x00000002,
            RESOURCE_REMEMBERED = 0x00000003,
            RESOURCE_RECENT = 0x00000004,
            RESOURCE_CONTEXT = 0x00000005,
        }

        /// <summary>
        /// Specifies the type of network resource to enumerate.
        /// </summary>
        public enum RESOURCE_TYPE : uint
        {
            RESOURCETYPE_ANY = 0x00000000,
            RESOURCETYPE_DISK = 0x00000001,
            RESOURCETYPE_PRINT = 0x00000002,
            RESOURCETYPE_RESERVED = 0x00000008,
        }

        /// <summary>
        /// Indicates how information for a network resource is to be displayed in a browsing user interface.
        /// </summary>
        public enum RESOURCE_DISPLAYTYPE : uint
        {
            RESOURCEDISPLAYTYPE_GENERIC = 0x00000000,
            RESOURCEDISPLAYTYPE_DOMAIN = 0x00000001,
            RESOURCEDISPLAYTYPE_SERVER = 0x00000002,
            RESOURCEDISPLAYTYPE_SHARE = 0x00000003,
            RESOURCEDISPLAYTYPE_FILE = 0x00000004,
            RESOURCEDISPLAYTYPE_GROUP = 0x00000005,
            RESOURCEDISPLAYTYPE_NETWORK = 0x00000006,
            RESOURCEDISPLAYTYPE_ROOT = 0x00000007,
            RESOURCEDISPLAYTYPE_SHAREADMIN = 0x00000008,
            RESOURCEDISPLAYTYPE_DIRECTORY = 0x00000009,
            RESOURCEDISPLAYTYPE_TREE = 0x0000000A,
            RESOURCEDISPLAYTYPE_NDSCONTAINER = 0x0000000B,
        }

        /// <summary>
        /// Specifies a combination of usage flags that describe the resource.
        /// </summary>
        public enum RESOURCE_USAGE : uint
        {
            RESOURCEUSAGE_CONNECTABLE = 0x00000001,
            RESOURCEUSAGE_CONTAINER = 0x00000002,
            RESOURCEUSAGE_NOLOCALDEVICE = 0x00000004,
            RESOURCEUSAGE_SIBLING = 0x00000008,
            RESOURCEUSAGE_ATTACHED = 0x00000010,
            /// <summary>
            /// 0x1 | 0x2 | 0x10 gives 0x13.
            /// </summary>
            RESOURCEUSAGE_ALL = (RESOURCEUSAGE_CONNECTABLE | RESOURCEUSAGE_CONTAINER | RESOURCEUSAGE_ATTACHED),
        }
        /// <summary>
        /// Chooses the branch in Logdebug; Info has no branch there, so Info messages are dropped.
        /// </summary>
        enum LogType
        {
            Debug,
            Info,
            Error
        }

        #region SkinControl Declarations
        /// <summary>
        /// These numbers are control ids matched against the skin XML loaded in Init.
        /// </summary>
        [SkinControlAttribute(7)]
        protected GUIListControl GUI_lstDriveLetter = null;

        [SkinControlAttribute(8)]
        protected GUIListControl GUI_lstDriveStatus = null;

        [SkinControlAttribute(3)]
        protected GUIButtonControl btn_reconnectDrives = null;

        [SkinControlAttribute(4)]
        protected GUIButtonControl btn_showStatus = null;


        #endregion

        #region Plugin Area

        public ReconnectorPlugin()
        {
        }

        public String PluginName()
        {
            return "Network Drive Reconnector";
        }

        public String Description()
        {
            return "This Plugin reconnects all network Drives which are currently available";
        }

        public String Author()
        {
            return "Alex Sample";
        }

        public void ShowPlugin()
        {
            MessageBox.Show("Nothing to configure, this is just an example");
        }

        public bool CanEnable()
        {
            return true;
        }

        public int GetWindowId()
        {
            return _pluginID;
        }

        public bool DefaultEnabled()
        {
            return true;
        }

        public bool HasSetup()
        {
            return false;
        }

        public bool GetHome(out string strButtonText, out string strButtonImage, out string strButtonImageFocus, out string strPictureImage)
        {
            strButtonText = "Restore Network Drives";
            strButtonImage = String.Empty;
            strButtonImageFocus = String.Empty;
            strPictureImage = String.Empty;
            return true;
        }
        /// <summary>
        /// The setter ignores its value, so the window id stays _pluginID.
        /// </summary>
        public override int GetID
        {
            get
            {
                return _pluginID;
            }
            set
            {
            }
        }

        #endregion

        /// <summary>
        /// The reconnect thread starts before the skin is loaded, so the first pass runs whether or
        /// not Load succeeds; IsBackground keeps it from holding the process open.
        /// </summary>
        public override bool Init()
        {
            Logdebug("Starting Thread!", LogType.Debug);
            Logdebug("###########################################################################", LogType.Debug);
            Thread t = new Thread(starterthread);
            t.IsBackground = true;
            t.Start();
            return Load(GUIGraphicsContext.Skin + @"\NetworkDriveReconnector.xml");

        }

        public void starterthread()
        {
            // 300000 ms is 5 minutes; Elapsed fires on a thread-pool thread, so later passes don't
            // run on this thread, which ends after its first pass.
            checkTimer = new System.Timers.Timer(300000); // 5 mins
            checkTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
            checkTimer.Enabled = true;
            reconnectDrives();
        }

        // 5 mins - 300000 ms
        public void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            //nach aktuellem Status sehen
            Logdebug("Timer raised!", LogType.Debug);
            // The flag reflects the previous pass. Example: the first pass finds every drive
            // mapped and sets it, and the tick five minutes later disables the timer without
            // another pass.
            if (this.stopRecheck == true)
            {
                checkTimer.Enabled = false;
            }
            else
            {
                reconnectDrives();
            }
        }

        public void reconnectDrives()
        {
            // A null result means the enumeration failed; the pass then does nothing and leaves
            // stopRecheck unchanged.
            Dictionary<String, NetResource> wnetres = WNetResource();
            Dictionary<String, NetResource> unmappedDrives = new Dictionary<string, NetResource>();
            String[] mappedDrives = this._netDrive.MappedDrives;
            if (wnetres == null) return;

            foreach (String mappedDrive in mappedDrives)
            {
                Logdebug("Mapped: " + mappedDrive, LogType.Debug);
            }

            foreach (KeyValuePair<String, NetResource> res in wnetres)
            {
                Logdebug("---------------------------", LogType.Debug);
                Logdebug(res.Key, LogType.Debug);
                Logdebug("Mapped:" + mappedDrives.Contains(res.Key + @"\").ToString(), LogType.Debug);
                // The key gets a trailing backslash before the comparison, so a remembered "Z:"
                // matches only a mapped entry "Z:\".
                if (!mappedDrives.Contains(res.Key + @"\"))
                {
                    unmappedDrives.Add(res.Key, res.Value);
                }
                Logdebug(res.Value.lpRemoteName.ToString(), LogType.Debug);
                Logdebug(res.Value.dwType.ToString(), LogType.Debug);
                Logdebug(res.Value.dwScope.ToString(), LogType.Debug);
                Logdebug(res.Value.dwDisplayType.ToString(), LogType.Debug);
                Logdebug(res.Value.dwUsage.ToString(), LogType.Debug);
                Logdebug(res.Value.lpLocalName.ToString(), LogType.Debug);
                Logdebug(res.Value.lpProvider.ToString(), LogType.Debug);

            }
            // No unmapped entries means every remembered drive is mapped, which ends the periodic
            // rechecks.
            if (unmappedDrives.Count == 0)
            {
                this.stopRecheck = true;
            }
            else
            {
                Logdebug("-------------Unmapped Drives--------------", LogType.Debug);
                foreach (KeyValuePair<String, NetResource> unmappedDrive in unmappedDrives)
                {
                    Logdebug(unmappedDrive.Key, LogType.Debug);
                    Logdebug(unmappedDrive.Value.lpRemoteName.ToString(), LogType.Debug);
                    Logdebug("Map: " + unmappedDrive.Key, LogType.Debug);

                    try
                    {
                        // Keeps the property settings and MapDrive together, since a timer pass
                        // and a button press can run at the same time.
                        lock (_netDrive)
                        {
                            _netDrive.LocalDrive = unmappedDrive.Key;
                            _netDrive.Persistent = true;
                            _netDrive.SaveCredentials = true;
                            _netDrive.ShareName = unmappedDrive.Value.lpRemoteName.ToString();
                            _netDrive.MapDrive();
                        }
                        Logdebug("O.K.", LogType.Debug);
                    }
                    catch (Exception e)
                    {
                        // A failure on one drive is logged as an error and the loop goes on with
                        // the next drive.
                        Logdebug("Cannot map drive! - " + e.Message, LogType.Error);
                    }
                }
            }

        }

        /// <summary>
        /// Maps each remembered drive name to whether it currently appears among the mapped drives,
        /// using the same backslash test as reconnectDrives; returns an empty dictionary when
        /// enumeration fails.
        /// </summary>
        public Dictionary<String, bool> getDriveStatus()
        {
            Dictionary<String, NetResource> wnetres = WNetResource();
            String[] mappedDrives = this._netDrive.MappedDrives;
            Dictionary<String, bool> driveStatus = new Dictionary<string, bool>();
            if (wnetres == null) return driveStatus;
            foreach (KeyValuePair<String, NetResource> drive in wnetres)
            {
                if (!mappedDrives.Contains(drive.Key + @"\"))
                {
                    driveStatus.Add(drive.Key, false);
                }
                else
                {
                    driveStatus.Add(drive.Key, true);
                }
            }
            return driveStatus;
        }

        #region GUI Event-Trigging


        protected override void OnPageLoad()
        {
            Logdebug("Event: OnPageLoad()", LogType.Debug);
            drawDriveStatus();
        }


        /// <summary>
        /// Both lists are refilled in the same order, so row n of the status list belongs to row n
        /// of the letter list.
        /// </summary>
        public void drawDriveStatus()
        {
            GUI_lstDriveLetter.Clear();
            GUI_lstDriveStatus.Clear();
            foreach (KeyValuePair<String, bool> drive in getDriveStatus())
            {
                GUI_lstDriveLetter.Add(new GUIListItem(drive.Key));
                GUI_lstDriveStatus.Add(new GUIListItem(drive.Value ? "connected" : "disconnected"));
            }

        }

        protected override void OnClicked(int controlId, GUIControl control,
        MediaPortal.GUI.Library.Action.ActionType actionType)
        {
            if (control == this.btn_reconnectDrives) onBtn_ReconnectDrives();
            if (control == this.btn_showStatus) onBtn_showStatus();
            // The base handler runs after this window's own handling of either button.
            base.OnClicked(controlId, control, actionType);
        }

        private void onBtn_ReconnectDrives()
        {
            // The pass runs synchronously on the GUI thread before the dialog appears, and the
            // dialog text is the same whether or not any drive was mapped.
            this.reconnectDrives();

            GUIDialogOK pDlgOk = (GUIDialogOK)GUIWindowManager.GetWindow((int)GUIWindow.Window.WINDOW_DIALOG_OK);
            pDlgOk.SetHeading("Reconncting all Drives");
            pDlgOk.SetLine(1, "Trying to reconnect all Drives!");
            pDlgOk.SetLine(2, String.Empty);
            pDlgOk.SetLine(3, String.Empty);
            pDlgOk.DoModal(GUIWindowManager.ActiveWindow);
        }

        private void onBtn_showStatus()
        {
            GUIDialogText pDlg = (GUIDialogText)GUIWindowManager.GetWindow(7900);
            pDlg.SetHeading("Show Status");
            String strLine = String.Empty;

            foreach (KeyValuePair<String, bool> drive in getDriveStatus())
            {
                // Each drive becomes a "name - status" line ending in CRLF; an empty status map
                // gives empty text.
                strLine = strLine + drive.Key + " - " + (drive.Value ? "connected" : "disconnected") + "\r\n";
            }

            pDlg.SetText(strLine);
            pDlg.DoModal(GUIWindowManager.ActiveWindow);
        }

        /// <summary>
        /// Debug and Error text both go to the logger's Debug file, told apart by prefix. The text
        /// is passed as a format string with no arguments, so braces in it are parsed as
        /// placeholders, and a format error makes the logger drop the line.
        /// </summary>
        private void Logdebug(String text, LogType mode)
        {
            if (mode == LogType.Debug)
            {
                if (this.DEBUG)
                {
                    NDR_Log_core.Debug("NDR: " + text);
                }
            }
            else if (mode == LogType.Error)
            {
                NDR_Log_core.Debug("ERROR: " + text);
            }

        }


        #endregion

        #region WNetResource

        /// <summary>
        /// Enumerates network resources or established connections to network resources.
        /// </summary>
        static private Dictionary<String, NetResource> WNetResource(object resource)
        {
            // Keyed by lpLocalName; a duplicate or null local name makes Add throw, and the catch
            // below turns the whole result into null.
            Dictionary<String, NetResource> dic = new Dictionary<String, NetResource>();

            int rtnFunc;
            IntPtr ptr;
            ptr = IntPtr.Zero;
            try
            {
                // Lists only remembered disk connections; resource is null at the top level or a
                // container entry on nested calls.
                rtnFunc = WNetOpenEnum(
                   RESOURCE_SCOPE.RESOURCE_REMEMBERED,
                   RESOURCE_TYPE.RESOURCETYPE_DISK,
                   RESOURCE_USAGE.RESOURCEUSAGE_ALL,
                   resource,
                   out ptr
                );


                // Any nonzero status from opening the enumeration reaches callers as null.
                if (rtnFunc != 0) return null;

                // A maximum of -1 requests as many entries as fit in the 16 KB buffer; the call
                // overwrites maximum and the size, so both are reset before each further call.
                int maximum = -1;
                int sizeNetResource = 16 * 1024;
                IntPtr buffer = Marshal.AllocHGlobal(sizeNetResource);
                rtnFunc = WNetEnumResource(ptr, ref maximum, buffer, ref sizeNetResource);

                // Loops while a call succeeds or still reports entries; each batch is read by
                // stepping menum through the buffer one marshalled NetResource size at a time.
                while (rtnFunc == 0 || maximum > 0)
                {
                    long menum = buffer.ToInt64();
                    for (int i = 0; i < maximum; i++)
                    {
                        NetResource nr = (NetResource)Marshal.PtrToStructure(
                            new IntPtr(menum), typeof(NetResource));
                        // Entries flagged as containers start a nested enumeration with that entry
                        // as the root.
                        if (RESOURCE_USAGE.RESOURCEUSAGE_CONTAINER ==
                            (nr.dwUsage & RESOURCE_USAGE.RESOURCEUSAGE_CONTAINER))
                        {
                            WNetResource(nr);
                        }

                        menum += Marshal.SizeOf(nr);

                        dic.Add(nr.lpLocalName, nr);
                    }
                    maximum = -1;
                    sizeNetResource = 16 * 1024;
                    rtnFunc = WNetEnumResource(ptr, ref maximum, buffer, ref sizeNetResource);
                }
                Marshal.FreeHGlobal(buffer);
                rtnFunc = WNetCloseEnum(ptr);
            }
            catch (Exception)
            {
                return null;
            }

            return dic;

        }

        /// <summary>
        /// Entry point used by reconnectDrives and getDriveStatus; null starts at the top level of
        /// the remembered connections.
        /// </summary>
        static public Dictionary<String, NetResource> WNetResource()
        {
            return WNetResource(null);
        }
        #endregion
    }
}
