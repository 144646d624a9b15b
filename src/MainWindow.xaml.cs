/*
 * Runs the main window of a desktop client that shows a web portal in an embedded browser, keeps a
 * WebSocket feed from the service, and places its own clickable icon inside the Windows taskbar.
 * Window_Loaded hooks the window procedure and the login object, and InitialWindow then builds the
 * timers, the taskbar icon, the registry defaults and a background worker that waits on a named
 * system event. Messages from the socket, from the event-signalled message file and from local
 * machine metrics all end as calls into the page's script functions through
 * wbrViewContent.InvokeScript. Showing and hiding go through AdjustWindowPosition, which swaps
 * between a local empty page and the portal and keeps bEmptyPageLoaded, the flag that sign-in, tab
 * opening, icon choice and time reporting all read. Active and live time are measured across
 * window activation and page loads, and reported when the window is hidden or closed or the
 * session ends.
 */
using System;
using System.Windows.Interop;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Security.Principal;
using System.Windows;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using WebSocketSharp;
using System.Net;
using System.IO;
using System.Text;
using System.Management;
using System.Windows.Threading;
using System.Threading;
using System.Windows.Forms;
using System.IO.Compression;
using Application = System.Windows.Forms.Application;
using MessageBox = System.Windows.MessageBox;
using Window = System.Windows.Window;
using File = System.IO.File;
using IWshRuntimeLibrary;
using Microsoft.Win32;
using System.Reflection;

namespace SmartHome
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set to this window in the constructor. The static SetAppBarAutoHide reads the tray
        /// handle through it, so that method cannot be used before the constructor has run and
        /// InitialWindow has stored ShellTrayHandle.
        /// </summary>
        internal static MainWindow Instance;
        /// <summary>
        /// Assigned in Window_Loaded. Its OnLogin and OnLogout events set and clear the token and
        /// user fields and open or close the WebSocket connection.
        /// </summary>
        internal IntegrateID EvritraID;
        /// <summary>
        /// Set to true by OpenSettingWin just before its dialog is shown. While it is true,
        /// OpenSettingWin does not open a second settings dialog.
        /// </summary>
        internal bool IsOpenSetting;
        /// <summary>
        /// Same rule as IsOpenSetting, applied by OpenAboutWin to the about dialog.
        /// </summary>
        internal bool IsOpenAbout;
        /// <summary>
        /// Native handle of this window, available only once Window_Loaded has run. The message
        /// hook is attached to it, and the login object is given it as its parent window.
        /// </summary>
        internal IntPtr wpfHwnd;

        /// <summary>
        /// Created only by DrawIconOnTaskbar, so it stays null when the drawn taskbar icon is not
        /// used. RemoveTaskbarIcon checks for null before stopping it.
        /// </summary>
        DispatcherTimer RefreshIconOnTaskbarTimer;
        /// <summary>
        /// Polls connectivity every 3 seconds while the no-network panel is shown. LoadURL,
        /// ChangeCheckNetwork and WndProc start it when offline, and it stops itself once a
        /// connection is seen.
        /// </summary>
        DispatcherTimer ReConnectMonitor;
        /// <summary>
        /// Fires every 30 minutes for as long as the window lives, each time sending one keep-alive
        /// telemetry event.
        /// </summary>
        DispatcherTimer KeepLiveTimer;

        /// <summary>
        /// Account id from the last login, cleared on logout. It is the openid parameter of the
        /// speaker-status request, part of the WebSocket query and the user-centre URL, and the
        /// first value pushed to the page's local storage.
        /// </summary>
        internal string EvritraId = string.Empty;
        internal string User_name;
        /// <summary>
        /// Prefix of every portal address built in this class. The home page and user-centre paths
        /// are appended to it.
        /// </summary>
        private string BaseUrl = "https://sho.example/";

        /// <summary>
        /// Path of a text file that holds one JSON message record per line. BgdWorker2_DoWork and
        /// GetAllNoExpiredMsg read it through ReadCenterMsg, and ChangeTxtFile rewrites it.
        /// </summary>
        private string centermsgFilePath = string.Empty;
        private bool IsFirstLoadComplete = true;
        /// <summary>
        /// Gate for every setDeviceStatus call. StopSendDeviceMsg clears it when the empty page is
        /// loaded, and StartSendDeviceMsg and a session unlock set it again. Messages that arrive
        /// while it is false are still logged but are not passed to the page.
        /// </summary>
        private bool IsNeedSendMsg = true;
        /// <summary>
        /// DealWebSocketClose opens a new connection only while this is true. It is cleared on
        /// session lock, on logout and on an auth-failure message, each time before the socket is
        /// closed, and it is set again on login and unlock.
        /// </summary>
        private bool IsNeedReConnection = true;
        /// <summary>
        /// Id of the last type "200001" device seen in SendDeviceMsg. SendDeviceInitPlayStatus asks
        /// the service about this device.
        /// </summary>
        private string deviceId = string.Empty;

        /// <summary>
        /// Last on/off status from a messageType 2 report, which SendDeviceMsg compares against to
        /// detect a change. Loading the portal resets it to false, so a following report with
        /// status true counts as a change.
        /// </summary>
        private bool device_Status = false;

        /// <summary>
        /// Becomes true after the first unchanged messageType 2 report has been forwarded. From
        /// then on, unchanged reports are held back.
        /// </summary>
        private bool HaveSendStatus = false;

        /// <summary>
        /// Messages sent to the window captioned widgetCaption: the show message when this window
        /// becomes visible, the hide message when it is hidden.
        /// </summary>
        private const int WM_SHOWSMARTHOME = 1281;
        private const int WM_HIDESMARTHOME = 1282;
        /// <summary>
        /// Received in WndProc, where it closes this window through ExitApp.
        /// </summary>
        private const int WM_CLOSESMARTHOME = 1283;

        private const int WM_USER = 1024;
        /// <summary>
        /// Handled in WndProc, with the task state in wParam and the task id in lParam; see
        /// ExecuteTaskCallBack.
        /// </summary>
        private const int WM_APP = 1124;
        private const string DEVICE_NOTIFY_SMARTHOME_MAIN_PROGRAM = "Global\\LeServcieDeviceSmartHomeMainNotifyEvent";
        /// <summary>
        /// Name of the named event that BgdWorker2_DoWork opens and waits on. Each signal means a
        /// new line has been added to the message file.
        /// </summary>
        private const string MESSAGE_NOTIFY_SMARTHOME_MAIN_PROGRAM = "Global\\LeServiceMessageSmartHomeMainNotifyEvent";
        private const int EVENT_ALL_ACCESS = 0x1F0003;
        private const uint INFINITE = 0xFFFFFFFF;
        private const int WAIT_OBJECT_0 = 0;

        /// <summary>
        /// Held in a field so the delegate registered with minfo stays referenced for the life of
        /// the window.
        /// </summary>
        private GetLocalMachineInfo.NetStateChangedCallback netCallBack;
        /// <summary>
        /// Set by the first LoadCompleted of any page and not cleared in this class. WndProc and
        /// EvritraID_OnLogin act on a pending tab or sign-in at once only when it is true; before
        /// that, LoadCompleted does the work.
        /// </summary>
        private bool IsLoadPage;
        /// <summary>
        /// Current WebSocket. CreateWebSocketConnection replaces it with a new instance, and
        /// DisposeWebSocket detaches its handlers and sets it to null.
        /// </summary>
        private WebSocket ws;

        // 网络访问oo能力的公网完整域名列表
        private List<string> webSocket_Addr = new List<string>
                 {
                     "pcsdws1.example",
                     "pcsdws2.example",
                     "pcsdws3.example",
                     "pcsdws4.example",
                     "pcsdws5.example"
                 };

        /// <summary>
        /// All navigation goes through this wrapper: LoadURL sets its URL and then calls
        /// AddZoomInvoker.
        /// </summary>
        private WebBrowserZoomInvoker webZoom;
        /// <summary>
        /// Object exposed to the page script through ObjectForScripting, so page code can call back
        /// into the client.
        /// </summary>
        private ScriptObject scptObj;

        /// <summary>
        /// Source of the CPU, memory, temperature and network figures, the warranty dates, the
        /// driver and software update counts, and the network-state callbacks.
        /// </summary>
        private GetLocalMachineInfo minfo = new GetLocalMachineInfo();
        /// <summary>
        /// Reused on every SendLocalInfo tick. Each field is overwritten before the object is
        /// serialized.
        /// </summary>
        private LocalInfo localinfo = new LocalInfo();
        /// <summary>
        /// Filled by the warranty thread started in InitialWindow. SendLocalInfo reads both
        /// builders on every tick, so they appear as empty strings until that thread has written
        /// them.
        /// </summary>
        System.Text.StringBuilder warr_start_t = new System.Text.StringBuilder(16);
        System.Text.StringBuilder warr_end_t = new System.Text.StringBuilder(16);

        /// <summary>
        /// Sends local machine info every 3 seconds while running. Window activation and
        /// StartSendDeviceMsg start it, deactivation and StopSendDeviceMsg stop it, and it is null
        /// until InitialWindow creates it.
        /// </summary>
        DispatcherTimer upLocalInfoTimer;

        /// <summary>
        /// Telemetry sender; every TrackEvent call in this class goes through it.
        /// </summary>
        internal AvatarHelper avatarhelper = new AvatarHelper();
        /// <summary>
        /// Number of milliseconds each start-up telemetry thread sleeps before it sends its event.
        /// </summary>
        const int DelayReportTime = 5000;
        /// <summary>
        /// Start-up or forwarded arguments. WndProc clears and refills the list from each
        /// WM_COPYDATA string before passing it to DealWithStartPramates.
        /// </summary>
        internal List<string> Args = new List<string>();
        /// <summary>
        /// Set by a "-cache" argument. The next hidden AdjustWindowPosition then preloads the
        /// portal, clears this flag and sets cached.
        /// </summary>
        bool bNeedCache = false;
        /// <summary>
        /// Set after a hidden preload. The next visible AdjustWindowPosition then starts live time
        /// without reloading the page, and clears this flag.
        /// </summary>
        bool cached = false;
        /// <summary>
        /// Set by an "-update" argument. InitialWindow then keeps the window hidden even when the
        /// homepage is set to show on boot.
        /// </summary>
        bool bJustUpdated = false;
        /// <summary>
        /// True only while the portal, not the empty page, is loaded. The smart_home_active,
        /// smart_home_deactive and smart_home_exit page calls are made only while it is set.
        /// </summary>
        bool bTimeReportScriptReady = false;
        /// <summary>
        /// True at start, whenever the empty page is loaded, and when the network comes back. While
        /// it is true, the next visible AdjustWindowPosition loads the portal, and sign-in and tab
        /// opening load the portal first.
        /// </summary>
        bool bEmptyPageLoaded = true;
        /// <summary>
        /// Login token. It is sent as the token header in GetRequest and placed in the WebSocket
        /// query and the user-centre URL; it is also pushed to page storage.
        /// </summary>
        internal string Token = string.Empty;

        /// <summary>
        /// Start of the current active span. ActiveTimeSummary adds up the finished spans until
        /// ReportClientActiveTime sends the total and resets it.
        /// </summary>
        private DateTime ActiveTime;
        private TimeSpan ActiveTimeSummary;
        /// <summary>
        /// Active time runs only while live time runs; see StartActiveTime.
        /// </summary>
        private bool bActiveTimeStarted;
        private bool bLiveTimeStarted;
        /// <summary>
        /// Start of the current live span. StopLiveTime replaces LiveTimeSummary with this one span
        /// instead of adding it.
        /// </summary>
        private DateTime LiveTime;
        private TimeSpan LiveTimeSummary;

        /// <summary>
        /// Right-click menu of the taskbar icon. PrepareControlsforTaskbar fills it with the three
        /// items declared below.
        /// </summary>
        ContextMenuStrip menu = new ContextMenuStrip();
        ToolStripMenuItem mItemAbout = new ToolStripMenuItem();
        ToolStripMenuItem mItemSetting = new ToolStripMenuItem();
        ToolStripMenuItem mItemShowOrHide = new ToolStripMenuItem();
        
        BackgroundWorker bgdWorker = new BackgroundWorker();
        /// <summary>
        /// Runs BgdWorker2_DoWork, which loops without end once the named event has opened.
        /// </summary>
        BackgroundWorker bgdWorker2 = new BackgroundWorker();

        /// <summary>
        /// Pending request to show the user centre. A "-sign_in" plus "-from:" argument pair sets
        /// it. It is cleared once the user centre is opened, or by the next DealWithStartPramates
        /// call.
        /// </summary>
        bool NeedSign_in = false;
        /// <summary>
        /// Zero-interval timers used as one-shot deferrals. LoadCompleted starts them, and each
        /// tick stops its own timer first, so the work runs once, on a later dispatcher pass after
        /// the load event has returned.
        /// </summary>
        DispatcherTimer checkSign_in;
        DispatcherTimer checkOpenUrl;
        /// <summary>
        /// Every 30 minutes, reports the driver and software update counts to the page.
        /// </summary>
        DispatcherTimer checkDriverTimer;
        /// <summary>
        /// Tab id and URL taken from "-id:" and "-url:" arguments, stored lower-cased.
        /// ExcuteOpenUrl clears both after use.
        /// </summary>
        string TabId = string.Empty;
        string TabUrl = string.Empty;

        //系统托盘句柄
        IntPtr ShellTrayHandle = IntPtr.Zero;
        //子窗口ReBarWindow32句柄
        IntPtr ReBarWindow32Handle = IntPtr.Zero;
        //子窗口MSTaskSwWClass句柄
        IntPtr MSTaskSwWClassHandle = IntPtr.Zero;
        /// <summary>
        /// Start button window. Its size sets the size of the taskbar icon in RefreshIconOnTaskBar.
        /// </summary>
        IntPtr startHwnd = IntPtr.Zero;

        /// <summary>
        /// Last state reported to NetworkStateChanged. SendLocalInfo forwards it, and
        /// CheckDriverTimer_Tick sends its idle report only while it is true.
        /// </summary>
        bool netState = false;
        /// <summary>
        /// Icon image paths chosen by SetPictureFile; the mouse handlers load from them on hover
        /// and press. The active path is assigned only on Windows 10 with the portal loaded, and it
        /// stays empty until then.
        /// </summary>
        string strPicturePathNormal = string.Empty;
        string strPicturePathHover = string.Empty;
        string strPicturePathPress = string.Empty;
        string strPicturePathActive = string.Empty;

        /// <summary>
        /// Screen rectangles of the task list, the rebar and the Start button, refreshed by
        /// CheckTaskBarPostion.
        /// </summary>
        Natives.RECT rMSTaskSwWClass;
        Natives.RECT rRebarWindow32;
        Natives.RECT rStart;

        /// <summary>
        /// Taskbar side found by the last CheckTaskBarPostion. OriginalTaskbarPosition is the side
        /// at which the offsets were captured; when the two differ, RefreshIconOnTaskBar captures
        /// the offsets again.
        /// </summary>
        TaskBarPosition taskbarpostion = TaskBarPosition.Botton;
        TaskBarPosition OriginalTaskbarPosition = TaskBarPosition.Botton;

        /// <summary>
        /// Set by GetOSType. A version it does not match leaves the default value 0, which is
        /// Windows_7.
        /// </summary>
        OSTYPE ostype; 
        float ScaleFactor = 0; 
        /// <summary>
        /// Last value of the Explorer TaskbarSizeMove setting. A change in it makes
        /// RefreshIconOnTaskBar check the rebar for toolbars.
        /// </summary>
        int LastTaskbarSizeMove = 0;
        /// <summary>
        /// Set on hover when the window is visible but the foreground window is neither the tray
        /// nor the searched window. A left click or the show/hide item then brings the window
        /// forward instead of hiding it.
        /// </summary>
        bool bBringToFront;
        /// <summary>
        /// Offsets of the task list inside the rebar, captured by SetOriginalPositionValues. The
        /// icon is placed at this offset and the task list is pushed past it.
        /// </summary>
        int OriginalLeftDifference = 0;
        int OriginalTopDifference = 0;
        /// <summary>
        /// Task list offset left by the last icon placement. RefreshIconOnTaskBar repositions only
        /// when the actual offset differs from it, so the windows are not moved again on every
        /// tick.
        /// </summary>
        int TaskbarLeftPosition = 0;
        int TaskbarTopPosition =0;

        /// <summary>
        /// Taskbar side, chosen by the geometry test in CheckTaskBarPostion.
        /// </summary>
        enum TaskBarPosition
        {
            Top = 0,
            Botton = 1,
            Left = 2,
            Right = 3
        }

        /// <summary>
        /// Windows releases told apart by GetOSType.
        /// </summary>
        enum OSTYPE
        {
            Windows_7 = 0,
            Windows_8 = 1,
            Windows_8_1 = 2,
            Windows_10 = 3
        }

        /// <summary>
        /// Machine type, serial number and MAC address, read in InitialWindow. They go into the
        /// portal URLs, the WebSocket query and the page storage.
        /// </summary>
        string MacAdd = string.Empty;
        string SN = string.Empty;
        string MachType = string.Empty;
        /// <summary>
        /// User id from login, cleared on logout.
        /// </summary>
        string UserId = string.Empty;
        /// <summary>
        /// WinForms picture box that is made a child of the taskbar rebar and serves as the
        /// clickable taskbar icon.
        /// </summary>
        System.Windows.Forms.PictureBox taskbarIconPicture;
        /// <summary>
        /// Caption used to find the other window that receives the show and hide messages.
        /// </summary>
        private const string widgetCaption = "电脑管家加速球";
        private const int WM_CHANGEUISTATE = 0x127;

        /// <summary>
        /// Sets up the browser settings, the script bridge and the network callback. The window
        /// handle and the login object are set later, in Window_Loaded.
        /// </summary>
        public MainWindow()
        {
            // Runs before InitializeComponent creates the browser control, so the per-process
            // browser feature values are already in the registry when the control is created.
            SetIECore();
            InitializeComponent();
            
            // Same folder and file that ChangeTxtFile rewrites. The path is fixed here and is not
            // checked for existence.
            centermsgFilePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Evritra\\SmartHome\\lepushmessage.txt";

            Instance = this;
            // The script object is given the browser and registered before any page loads, so page
            // script can call into it from the first navigation on.
            scptObj = new ScriptObject(wbrViewContent);
            wbrViewContent.ObjectForScripting = scptObj;

            // Registered last, after Instance and the browser are set, because NetworkStateChanged
            // calls into the browser.
            netCallBack = new GetLocalMachineInfo.NetStateChangedCallback(NetworkStateChanged);
            minfo.RegisterNetStateChangedCallback(netCallBack);
        }

        /// <summary>
        /// 解析设备透传信息
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="device"></param>
        private void GetDivceInfo(string deviceId, DeviceStatusInfo device)
        {
            // Asks the service for the current state of the user's speakers, keyed by openid. The
            // speaker whose id matches deviceId (ignoring case) has its attributes copied into
            // device, and the scan stops there. Each speaker listed before it is sent to the page
            // on its own, as a messageType 3, type 200001 status written through the same device
            // object, so the matching speaker's id is written back into device when it is found.
            // When the reply parses to no fields, the request is sent once more; a non-OK
            // status is not retried. Errors are only logged.
            try
            {
                string url = "https://sho.example/v4/a/u/device/speaker/current";
                System.Collections.Hashtable paraTable = new System.Collections.Hashtable();
                // The account id is the only parameter. Before login it is sent as an empty value.
                paraTable.Add("openid", EvritraId);
                // The request runs on the calling thread. When called from SendDeviceMsg that is
                // the UI thread, which waits for the reply for up to the 30-second timeout set in
                // GetRequest.
                HttpResult ret = GetRequest(url, paraTable);
                if (ret.Statu == HttpStatusCode.OK)
                {
                    string responseJson = ret.ResponseContent;
                    LogHelper.Info("获取音箱播放状态接口，服务器返回JSON：" + ret.ResponseContent);
                    // The reply is first read as a plain dictionary only to test that it has any
                    // fields; the typed UsingDevice parse follows.
                    var result = JSON.ConvertFromJson<Dictionary<string, object>>(responseJson);
                    if (result != null && result.Count > 0)
                    {
                        // A reply with no devices list makes the foreach throw. The outer catch
                        // logs it, and device keeps whatever had been written to it so far.
                        List<Dices> speakerSelfJson = JSON.ConvertFromJson<UsingDevice>(responseJson).devices;
                        foreach (Dices status in speakerSelfJson)
                        {
                            if (String.Compare(status.device_id, deviceId, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                device.device.deviceId = deviceId;
                                device.body.attributes = status.attributes;
                                break;
                            }
                            else
                            {
                                device.device.deviceId = status.device_id;
                                device.body.attributes = status.attributes;
                                device.messageType = 3;
                                device.device.deviceType = "200001";
                                // Invoke is synchronous, so each speaker is serialized before the
                                // loop overwrites the shared device object with the next one; a
                                // queued call would serialize later values instead. On the UI
                                // thread, Invoke runs the delegate inline.
                                this.Dispatcher.Invoke(() => {
                                    try
                                    {
                                        string data = JSON.ConvertToJson(device);
                                        if (IsNeedSendMsg)
                                        {
                                            wbrViewContent.InvokeScript("setDeviceStatus", new string[] { data });
                                        }
                                        LogHelper.Info("启动程序时获取音箱状态消息：" + data);
                                    }
                                    catch (Exception e)
                                    {
                                        LogHelper.Info(e.Message);
                                    }
                                });
                            }
                        }
                    }
                    else
                    {
                        // The retry repeats the same parse and scan. A second empty or non-OK
                        // reply leaves device unchanged.
                        ret = GetRequest(url, paraTable);
                        if (ret.Statu == HttpStatusCode.OK)
                        {
                            responseJson = ret.ResponseContent;
                            LogHelper.Info("获取音箱播放状态接口，服务器返回JSON：" + ret.ResponseContent);
                            result = JSON.ConvertFromJson<Dictionary<string, object>>(responseJson);
                            if (result != null && result.Count > 0)
                            {
                                List<Dices> speakerSelfJson = JSON.ConvertFromJson<UsingDevice>(responseJson).devices;
                                foreach (Dices status in speakerSelfJson)
                                {
                                    if (String.Compare(status.device_id, deviceId, StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        device.device.deviceId = deviceId;
                                        device.body.attributes = status.attributes;
                                        break;
                                    }
                                    else
                                    {
                                        device.device.deviceId = status.device_id;
                                        device.body.attributes = status.attributes;
                                        device.messageType = 3;
                                        device.device.deviceType = "200001";
                                        this.Dispatcher.Invoke(() => {
                                            try
                                            {
                                                string data = JSON.ConvertToJson(device);
                                                if (IsNeedSendMsg)
                                                {
                                                    wbrViewContent.InvokeScript("setDeviceStatus", new string[] { data });
                                                }
                                                LogHelper.Info("启动程序时获取音箱状态消息：" + data);
                                            }
                                            catch (Exception e)
                                            {
                                                LogHelper.Info(e.Message);
                                            }
                                        });
                                    }
                                }
                            } 
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // Any failure, including a parse error, is only logged. Both callers still
                // serialize and send device afterwards, with whatever had been written to it
                // before the failure.
                LogHelper.Info(err.Message);
            }
        }

        /// <summary>
        /// 获取音箱播放状态接口(Http接口)
        /// </summary>
        /// <param name="uriStr"></param>
        /// <param name="paramTable"></param>
        /// <returns></returns>
        private HttpResult GetRequest(String uriStr, System.Collections.Hashtable paramTable)
        {
            // Builds the query from paramTable and sends it as a POST with no body and a token
            // header, returning the body and status. An HttpResult with nothing set means no
            // response was received.
            var EC = Encoding.UTF8;
            var sb = new StringBuilder();

            // Each key and value is UTF-8 URL-encoded and followed by "&"; for example, {openid:
            // "a b"} gives "openid=a+b&". The trailing "&" is trimmed when the URL is built. An
            // empty table leaves a URL that ends in "?". With several keys, their order follows
            // Hashtable enumeration order, not insertion order.
            foreach (var key in paramTable.Keys)
            {
                sb.Append(System.Web.HttpUtility.UrlEncode(key.ToString(), EC));
                sb.Append("=");
                sb.Append(System.Web.HttpUtility.UrlEncode(paramTable[key].ToString(), EC));
                sb.Append("&");
            }

            LogHelper.Info("接口请求地址：" + uriStr + "?" + sb.ToString().TrimEnd('&'));
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            request = (HttpWebRequest)WebRequest.Create(uriStr + "?" + sb.ToString().TrimEnd('&'));
            // The current Token is sent even when it is empty, as it is before login.
            request.Headers.Add("token", Token);        
            request.Method = "Post";
            // 30000 ms. A timeout surfaces as a WebException that carries no response, which the
            // catch below handles.
            request.Timeout = 30000;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException webEx)
            {
                // For HTTP error statuses the exception still carries the server's response, so
                // that status and body are returned just like a success. Timeouts and connection
                // failures carry no response and leave response null.
                response = (HttpWebResponse)webEx.Response;
            }

            string result = string.Empty;
            HttpResult httpResult = new HttpResult();
            // With no response, the returned HttpResult has nothing set, and callers that compare
            // Statu with OK take their failure path.
            if (response != null)
            {
                StreamReader sr = new StreamReader(response.GetResponseStream(), EC);
                result = sr.ReadToEnd();
                // The body has been read fully into result before the request is aborted and the
                // response closed.
                request.Abort();
                response.Close();
                sr.Dispose();              
                httpResult.ResponseContent = result;
                httpResult.Statu = response.StatusCode;
            }

            return httpResult;
        }

        /// <summary>
        /// Runs on the worker thread. It opens the named event once; if the event does not exist,
        /// the method returns at once and this worker delivers no messages. Otherwise it loops
        /// forever, making one pass per signal.
        /// </summary>
        private void BgdWorker2_DoWork(object sender, DoWorkEventArgs e)
        {
            //创建事件通知对象
            IntPtr watchComponentEvent = Natives.OpenEvent(EVENT_ALL_ACCESS, false, MESSAGE_NOTIFY_SMARTHOME_MAIN_PROGRAM);
            if (watchComponentEvent != IntPtr.Zero)
            {
                while (true)
                {
                    try
                    {
                        // Blocks this thread until the event is signalled. The wait has no
                        // timeout, so the loop ends only with the process.
                        var lockState = Natives.WaitForSingleObject(watchComponentEvent, INFINITE);
                        if (lockState == WAIT_OBJECT_0)
                        {
                            // The whole file is read on every signal, and only its last non-empty
                            // line is passed on, so the newest message must be the last line
                            // written.
                            string data = ReadCenterMsg(centermsgFilePath);
                            string[] data_arr = data.Split(new[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries);
                            // Browser calls must run on the UI thread, so the push is queued
                            // there. data and data_arr are captured for that queued call.
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                try
                                {
                                    // ReadCenterMsg returns only non-empty lines, so non-empty
                                    // data always splits into at least one entry, and indexing the
                                    // last entry stays in range.
                                    if (!string.IsNullOrEmpty(data))
                                    {
                                        wbrViewContent.InvokeScript("PushSingleMessage", new string[] { data_arr[data_arr.Length - 1] });
                                        LogHelper.Info("接收到个人中心消息：" + data_arr[data_arr.Length - 1]);
                                    }
                                }
                                catch (Exception err)
                                {
                                    LogHelper.Info(err.ToString());
                                }
                            }));
                        }
                    }
                    catch (Exception err)
                    {
                        LogHelper.Info(err.Message);
                    }
                }
            }
        }

        private void BgdWorker_DoWork(object sender, DoWorkEventArgs e)
        {
        }

        /// <summary>
        /// 处理需要发送的设备透传信息
        /// </summary>
        /// <param name="data">需要发送的数据</param>
        public void SendDeviceMsg(string data)
        {
            // Set inside the UI-thread delegate when an attribute triggers a server refresh. It is
            // a local, so each call starts with it false.
            bool haveConvert = false;
            // The whole method runs synchronously on the UI thread because it touches the browser.
            // The WebSocket handler thread that calls it waits until the message has been handled.
            this.Dispatcher.Invoke(() => {
                try
                {
                    // Null or empty data is ignored without logging.
                    if (!string.IsNullOrEmpty(data))
                    {
                        // A payload that does not parse, or that parses without a device part,
                        // throws here or later. The catch at the end only logs it.
                        DeviceStatusInfo device = JSON.ConvertFromJson<DeviceStatusInfo>(data);
                        // Only type "200001" messages are checked against stored state. Messages
                        // of all other types are forwarded as received.
                        if (device.device.deviceType == "200001")
                        {
                            deviceId = device.device.deviceId;
                            // messageType 3 carries attributes. A message with no attribute list
                            // is neither forwarded nor logged.
                            if (device.messageType == 3)
                            {
                                if (device.body.attributes != null)
                                {
                                    device_Status = true;

                                    foreach (Attributes attr in device.body.attributes)
                                    {
                                        // Either of these two attribute ids makes the method
                                        // replace the attributes with the service's current set
                                        // for this device. The break means at most one refresh is
                                        // made per message.
                                        if (attr.attribute_id == "0x00040000" || attr.attribute_id == "0x0004000c")
                                        {
                                            // GetDivceInfo may also push other devices' statuses
                                            // to the page before this one is sent.
                                            GetDivceInfo(device.device.deviceId, device);
                                            haveConvert = true;
                                            break;
                                        }
                                    }

                                    if (haveConvert)
                                    {
                                        // The refreshed object is serialized again, so the page
                                        // receives the service's attributes instead of those in
                                        // the incoming message.
                                        data = JSON.ConvertToJson(device);
                                        if (IsNeedSendMsg)
                                        {
                                            wbrViewContent.InvokeScript("setDeviceStatus", new string[] { data });
                                        }
                                        LogHelper.Info("接收到的设备播放状态改变消息：" + data);
                                    }
                                    else
                                    {
                                        if (IsNeedSendMsg)
                                        {
                                            wbrViewContent.InvokeScript("setDeviceStatus", new string[] { data });
                                        }
                                        LogHelper.Info("接收到的设备播放状态改变消息：" + data);
                                    }

                                }
                            }
                            else if (device.messageType == 2)
                            {
                                // messageType 2 reports on/off. Example: with device_Status false,
                                // a report with status true is a change. The stored state becomes
                                // true, and the message is turned into messageType 3 with an empty
                                // attribute list, filled from the service and sent.
                                if (device.device.status != device_Status)
                                {
                                    device_Status = device.device.status;
                                    device.messageType = 3;
                                    device.body.attributes = new List<Attributes>();
                                    if (device.device.status)
                                    {
                                        GetDivceInfo(device.device.deviceId, device);
                                        string responseJson = JSON.ConvertToJson(device);
                                        if (IsNeedSendMsg)
                                        {
                                            wbrViewContent.InvokeScript("setDeviceStatus", new string[] { responseJson });
                                        }
                                        LogHelper.Info("接收到的设备播放状态改变消息：" + responseJson);
                                    }
                                    else
                                    {
                                        // When the device turned off, the original text, still
                                        // messageType 2, is sent, not the modified object.
                                        if (IsNeedSendMsg)
                                        {
                                            wbrViewContent.InvokeScript("setDeviceStatus", new string[] { data });
                                        }
                                        LogHelper.Info("接收到的设备播放状态改变消息：" + data);
                                    }
                                }
                                else
                                {
                                    // An unchanged report is passed on only the first time; after
                                    // that, HaveSendStatus holds such reports back.
                                    if (HaveSendStatus == false)
                                    {
                                        if (IsNeedSendMsg)
                                        {
                                            wbrViewContent.InvokeScript("setDeviceStatus", new string[] { data });
                                        }
                                        LogHelper.Info("接收到的设备播放状态改变消息：" + data);
                                        HaveSendStatus = true;
                                    }
                                }
                            }
                            else
                            {
                                // Messages with any other messageType are forwarded as received.
                                if (IsNeedSendMsg)
                                {
                                    wbrViewContent.InvokeScript("setDeviceStatus", new string[] { data });
                                }
                                LogHelper.Info("接收到的设备播放状态改变消息：" + data);
                            }
                        }
                        else
                        {
                            if (IsNeedSendMsg)
                            {
                                wbrViewContent.InvokeScript("setDeviceStatus", new string[] { data });
                            }
                            LogHelper.Info("接收到的非音箱设备消息：" + data);
                        }
                    }
                }
                catch (Exception err)
                {
                    LogHelper.Info(err.ToString());
                }
            });
        }

        /// <summary>
        /// 发送设备(音箱)播放状态
        /// </summary>
        public void SendDeviceInitPlayStatus()
        {
            // Builds a blank messageType 3 object for the remembered device id, for GetDivceInfo
            // to fill.
            DeviceStatusInfo device = new DeviceStatusInfo();
            device.device = new Device();
            device.body = new Body();
            device.device.deviceId = deviceId;
            device.messageType = 3;
            device.device.deviceType = "200001";

            // This call comes before the empty-id check. With no remembered device, every speaker
            // in the reply counts as non-matching and is pushed on its own, and nothing more is
            // sent below.
            GetDivceInfo(deviceId, device);

            if (!string.IsNullOrEmpty(deviceId))
            {
                // Invoke blocks until the page call is done, so the caller continues only after
                // the status has been sent.
                this.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        string data = JSON.ConvertToJson(device);
                        if (IsNeedSendMsg)
                        {
                            wbrViewContent.InvokeScript("setDeviceStatus", new string[] { data });
                        }
                        LogHelper.Info("启动程序时获取音箱状态消息：" + data);
                    }
                    catch (Exception e)
                    {
                        LogHelper.Info(e.Message);
                    }
                });
            }
        }

        /// <summary>
        /// Switches between the browser and the no-network panel based on a fresh connectivity
        /// check. When offline, ReConnectMonitor keeps polling and restores the browser by itself.
        /// </summary>
        public void ChangeCheckNetwork()
        {
            try
            {
                if (!SystemInfo.IsConnected())
                {
                    wbrViewContent.Visibility = System.Windows.Visibility.Hidden;
                    grdNoNetwork.Visibility = System.Windows.Visibility.Visible;
                    ReConnectMonitor.Start();
                }
                else
                {
                    wbrViewContent.Visibility = System.Windows.Visibility.Visible;
                    grdNoNetwork.Visibility = System.Windows.Visibility.Hidden;
                    ReConnectMonitor.Stop();
                }
            }
            catch (Exception err) 
            {
                LogHelper.Info(err.ToString());
            }
        }

        /// <summary>
        /// Pushes every message in the file that has no expiry or has not yet expired, as one list,
        /// through the page's PushMessage. It touches the browser directly, so it must be called on
        /// the UI thread.
        /// </summary>
        public void GetAllNoExpiredMsg()
        {
            UserCenterMsgList list = new UserCenterMsgList();
            List<UserCenterMsgInfo> msgList = new List<UserCenterMsgInfo>();
            // Only dates are compared. A message that expires today gives a difference of 0 days
            // and is kept; one that expired yesterday gives -1 and is dropped.
            DateTime time = DateTime.Now.Date;
            DateTime dtExpire;
            string[] msg_arr = ReadCenterMsg(centermsgFilePath).Split(new[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string str in msg_arr)
            {
                // Lines and dates are parsed outside the try below, so a malformed line or date
                // throws to the caller, and nothing is pushed.
                UserCenterMsgInfo msg = JSON.ConvertFromJson<UserCenterMsgInfo>(str);
                if (string.IsNullOrEmpty(msg.msgexpire))
                {
                    msgList.Add(msg);
                    continue;
                }
                dtExpire = DateTime.Parse(msg.msgexpire).Date;
                if (dtExpire.Subtract(time).Days >= 0)
                {
                    msgList.Add(msg);
                }
            }
            list.UserMsgList = msgList;
            string userCenterMsg = JSON.ConvertToJson(list);
            try
            {
                wbrViewContent.InvokeScript("PushMessage", new string[] { userCenterMsg });
            }
            catch (Exception e)
            {
                LogHelper.Info(e.Message);
            }
            LogHelper.Info("个人中心所有未过期的消息：" + userCenterMsg);
        }

        /// <summary>
        /// The file rewrite runs on a new BackgroundWorker for each call, away from the calling
        /// thread; msgId is passed as the worker's argument.
        /// </summary>
        public void ChangeMsgReadStatus(string msgId)
        {
            BackgroundWorker bgdWorker = new BackgroundWorker();
            bgdWorker.DoWork += FileAddress_DoWork;
            bgdWorker.RunWorkerAsync(msgId);
        }

        private void FileAddress_DoWork(object sender, DoWorkEventArgs e)
        {
            ChangeTxtFile(e.Argument.ToString());
        }

        /// <summary>
        /// Marks messages as read by rewriting the message file, once for each id.
        /// </summary>
        private void ChangeTxtFile(string msgId)
        {
            try
            {
                // msgId is a comma-separated list. For example, "12, 15" gives two ids, each
                // trimmed and parsed, and the file is read and rewritten once for each of them.
                string[] ids = msgId.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string id in ids)
                {
                    try
                    {
                        // A non-numeric id throws here. The inner catch logs it, and the loop goes
                        // on with the next id.
                        long c_id = long.Parse(id.Trim());
                        List<string> sourceList = new List<string>();
                        if (File.Exists(centermsgFilePath))
                        {
                            FileStream fsDevice = new FileStream(centermsgFilePath, FileMode.Open, FileAccess.ReadWrite);
                            using (StreamReader sr = new StreamReader(fsDevice, Encoding.UTF8))
                            {
                                string line = sr.ReadLine();
                                // Reading stops at the first empty line, so any lines after one
                                // are not carried into the rewritten file.
                                while (!string.IsNullOrEmpty(line))
                                {
                                    UserCenterMsgInfo msg = JSON.ConvertFromJson<UserCenterMsgInfo>(line);
                                    // Every line whose msgid matches gets read set to 1 and is
                                    // written back re-serialized. All other lines are kept with
                                    // their text unchanged.
                                    if (msg.msgid == c_id)
                                    {
                                        msg.read = 1;
                                        line = JSON.ConvertToJson(msg);
                                        sourceList.Add(line);
                                    }
                                    else
                                    {
                                        sourceList.Add(line);
                                    }
                                    line = sr.ReadLine();
                                }
                            }
                            // The reading stream is closed before the same path is opened again
                            // for writing below.
                            fsDevice.Close();
                            fsDevice.Dispose();
                            // false means overwrite: the file is truncated and replaced by the
                            // collected lines joined with "\r\n", with no line break after the
                            // last line.
                            StreamWriter sw = new StreamWriter(centermsgFilePath, false, Encoding.UTF8);
                            sw.Write(string.Join("\r\n", sourceList.ToArray()));
                            sw.Close();
                            sw.Dispose();
                        }
                    }
                    catch (Exception e)
                    {
                        LogHelper.Info(e.Message);
                    }
                }
            }
            catch (Exception err)
            {
                LogHelper.Info(err.Message);
            }
        }

        /// <summary>
        /// 读取中心消息
        /// </summary>
        /// <returns>中心消息内容</returns>
        private string ReadCenterMsg(string filePath)
        {
            // Returns every line up to the first empty one, each followed by "\r\n"; for lines "a"
            // and "b" the result is "a\r\nb\r\n". A missing file gives "", and a read error is
            // logged and returns whatever was read so far.
            StringBuilder infoBuf = new StringBuilder();
            try
            {
                if (File.Exists(filePath))
                {
                    FileStream fsDevice = new FileStream(filePath, FileMode.Open);
                    using (StreamReader sr = new StreamReader(fsDevice, Encoding.UTF8))
                    {
                        string line = sr.ReadLine();
                        while (!string.IsNullOrEmpty(line))
                        {
                            infoBuf.Append(line);
                            infoBuf.Append("\r\n");
                            line = sr.ReadLine();
                        }
                    }
                    fsDevice.Close();
                    fsDevice.Dispose();
                }
            }
            catch (Exception e)
            {
                LogHelper.Info(e.Message);
            }
            return infoBuf.ToString();
        }

        /// <summary>
        /// 读取设备中心消息
        /// </summary>
        /// <returns>设备中心消息内容</returns>
        private string ReadNotifyMsg()
        {
            // Reads a second file in the same folder. The first line is appended before the loop,
            // and each later read adds "\r\n" plus the line, including the final null read. So
            // lines "a" and "b" give "a\r\nb\r\n", a single line "a" gives "a\r\n", and an empty
            // file gives "".
            StringBuilder infoBuf = new StringBuilder();
            string filePath = string.Empty;
            try
            {
                string AdpDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (!string.IsNullOrEmpty(AdpDataPath))
                {
                    filePath = AdpDataPath + "\\Evritra\\SmartHome\\ledevicemessage.txt";
                    if (File.Exists(filePath))
                    {
                        FileStream fsDevice = new FileStream(filePath, FileMode.Open);
                        using (StreamReader sr = new StreamReader(fsDevice, Encoding.UTF8))
                        {
                            string line = sr.ReadLine();
                            infoBuf.Append(line);
                            while (!string.IsNullOrEmpty(line))
                            {
                                line = sr.ReadLine();
                                infoBuf.Append("\r\n");
                                infoBuf.Append(line);
                            }
                        }
                        fsDevice.Close();
                        fsDevice.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                LogHelper.Info(e.Message);
            }
            return infoBuf.ToString();
        }

        /// <summary>
        /// 退出应用程序
        /// </summary>
        public void ExitApp()
        {
            // Close is dispatched to the UI thread and waited for, so this can be called from any
            // thread. Window_Closing runs during the call.
            this.Dispatcher.Invoke(() =>
            {
                Close();
            });
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The native handle exists only after the window's native source has been created, so
            // the hook and the login setup are done here instead of in the constructor.
            WindowInteropHelper windowInterop = new WindowInteropHelper(this);
            wpfHwnd = windowInterop.Handle;
            // WndProc sees every message sent to this window, including WM_COPYDATA, WM_APP and
            // the close message.
            HwndSource.FromHwnd(wpfHwnd).AddHook(WndProc);

            EvritraID = IntegrateID.GetInstance();
            // The handlers are attached before CheckLogin, so a login or logout that it raises
            // reaches them.
            EvritraID.OnLogin += EvritraID_OnLogin;
            EvritraID.OnLogout += EvritraID_OnLogout;
            EvritraID.ParentWindow = wpfHwnd;
            EvritraID.CheckLogin();

            // Each display change fits the window again through AdjustWindowPosition.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += new EventHandler(SystemEvents_DisplaySettingsChanged);
            Microsoft.Win32.SystemEvents.SessionEnding += Microsoft_Win32_SystemEvents_SessionEnding;

            KeepLiveTimer = new DispatcherTimer();
            // 30 minutes between keep-alive events.
            KeepLiveTimer.Interval = new TimeSpan(0, 30, 0);
            KeepLiveTimer.Tick += KeepLiveTimer_Tick;
            KeepLiveTimer.Start();
        }

        void KeepLiveTimer_Tick(object sender, EventArgs e)
        {
            avatarhelper.TrackEvent("客户端", "S_C0017");
        }


        /// <summary>
        /// Reports active and live time before logoff or shutdown. The handler then blocks for 1.2
        /// seconds and ends with Cancel set back to false, so it does not hold back the session end
        /// once it returns.
        /// </summary>
        void Microsoft_Win32_SystemEvents_SessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            e.Cancel = true;
            ReportClientActiveAndLiveTime();
            LogHelper.Info("在关机或者注销之前上报活跃数据成功。");
            Thread.Sleep(1200);
            e.Cancel = false;
        }

        /// <summary>
        /// Second stage of start-up, after Window_Loaded. It expects Args to hold the start-up
        /// arguments already.
        /// </summary>
        internal void InitialWindow()
        {
            // The warranty lookup runs on its own thread and fills warr_start_t and warr_end_t;
            // nothing waits for it.
            new Thread(() =>
            {
                minfo.GetWarrantyInfo(warr_start_t, warr_end_t);
            })
            .Start();

            MachType = SystemInfo.GetMachineType();
            SN = SystemInfo.GetSerialNo();
            MacAdd = SystemInfo.GetMac();

            // Created here but started only when a network check finds no connection.
            ReConnectMonitor = new DispatcherTimer();
            ReConnectMonitor.Interval = new TimeSpan(0, 0, 0, 0, 3000);
            ReConnectMonitor.Tick += ReConnectMonitor_Tick;

            webZoom = new WebBrowserZoomInvoker(wbrViewContent);

            avatarhelper.Initiailize(IntPtr.Zero);

            // ShellTrayHandle must be set before SetAppBarAutoHide is called, because that method
            // reads it through Instance.
            ShellTrayHandle = Natives.FindWindow("Shell_TrayWnd", null);
            Natives.APPBARDATA abd = new Natives.APPBARDATA();
            abd.cbSize = Marshal.SizeOf(abd);
            abd.hwnd = (int)Instance.ShellTrayHandle;
            // Sets the opposite auto-hide state and then the current one again, so the taskbar
            // ends in the state it was found in.
            if (Natives.SHAppBarMessage(Natives.ABM_GETSTATE, ref abd) == Natives.ABS_AUTOHIDE)
            {
                SetAppBarAutoHide(false);
                SetAppBarAutoHide(true);
            }
            else
            {
                SetAppBarAutoHide(true);
                SetAppBarAutoHide(false);
            }

            // A further short pause, on top of the 100 ms that each SetAppBarAutoHide call already
            // sleeps, before the taskbar child windows are looked up.
            Thread.Sleep(100);

            PrepareControlsforTaskbar();

            // Runs before the registry decisions below, because the bJustUpdated and bNeedCache
            // flags it sets change what those decisions do.
            DealWithStartPramates(Args);

            Visibility = Visibility.Visible;

            // First run: the key is created with the homepage off at boot and the taskbar icon
            // pinned.
            if (Registry.CurrentUser.OpenSubKey("Software\\Evritra\\SmartHome\\") == null)
            {
                RegistryKey rkey = Registry.CurrentUser.CreateSubKey("Software\\Evritra\\SmartHome\\");
                rkey.SetValue("ShowHomepageOnBoot", 0);
                rkey.SetValue("PinTaskbarIcon", 1);
                rkey.Close();
            }
            RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Evritra\\SmartHome\\");

            if (key != null)
            {
                // The values must be DWORDs; any other kind makes the cast throw out of
                // InitialWindow. With the homepage on and no update the window shows with the
                // portal; after an update it stays hidden. With the homepage off, a pinned icon
                // gives a hidden window and an unpinned one a visible window. The first-run
                // defaults therefore start hidden with the empty page.
                if ((int)key.GetValue("ShowHomepageOnBoot", 0) == 1)
                {
                    if (bJustUpdated == false)
                    {
                        Visibility = Visibility.Visible;
                        AdjustWindowPosition(false);
                        new Thread(() =>
                        {
                            Thread.Sleep(DelayReportTime);
                            avatarhelper.TrackEvent("客户端", "S_C0013");
                        })
                        .Start();
                    }
                    else
                    {
                        Visibility = Visibility.Hidden;
                        AdjustWindowPosition(true);
                    }
                }
                else
                {
                    if ((int)key.GetValue("PinTaskbarIcon", 0) == 1)
                    {
                        Visibility = Visibility.Hidden;
                        AdjustWindowPosition(true);
                    }
                    else
                    {
                        Visibility = Visibility.Visible;
                        AdjustWindowPosition(false);
                    }
                }
                // UseNormalIcon keeps the ordinary taskbar button, and the drawn icon below is
                // then skipped.
                if ((int)key.GetValue("UseNormalIcon", 0) == 1)
                {
                    ShowInTaskbar = true;
                }
                key.Close();
            }
            // PrepareControlsforTaskbar may already have set ShowInTaskbar, on Windows 8 or when
            // another taskbar button window exists; that also skips the drawn icon.
            if (!this.ShowInTaskbar)
            {
                DrawIconOnTaskbar();
            }

            upLocalInfoTimer = new DispatcherTimer();
            // Created but not started here. Activation and StartSendDeviceMsg start it.
            upLocalInfoTimer.Interval = new TimeSpan(0, 0, 3);
            upLocalInfoTimer.Tick += UpLocalInfoTimer_Tick;

            checkDriverTimer = new DispatcherTimer();
            checkDriverTimer.Interval = new TimeSpan(0, 30, 0);
            checkDriverTimer.Tick += CheckDriverTimer_Tick;
            checkDriverTimer.Start();

            checkSign_in = new DispatcherTimer();
            // A zero interval means that once the timer is started, its tick comes on the next
            // dispatcher pass.
            checkSign_in.Interval = new TimeSpan(0, 0, 0);
            checkSign_in.Tick += checkSign_in_Tick;

            checkOpenUrl = new DispatcherTimer();
            checkOpenUrl.Interval = new TimeSpan(0, 0, 0);
            checkOpenUrl.Tick += CheckOpenUrl_Tick;

            // From here on, the worker waits on the named message event for the rest of the
            // process.
            bgdWorker2.DoWork += BgdWorker2_DoWork;
            bgdWorker2.RunWorkerAsync();

            new Thread(() =>
            {
                Thread.Sleep(DelayReportTime);
                avatarhelper.TrackEvent("客户端", "S_C0000");

            }).Start();

            // Creates the desktop shortcut once, guarded by a registry flag.
            DealWithShortcut();

            // Lock and unlock handling is active only from this point on.
            Microsoft.Win32.SystemEvents.SessionSwitch += new Microsoft.Win32.SessionSwitchEventHandler(SystemEvents_SessionSwitch);
        }

        /// <summary>
        /// True only when the app key exists and MainPageShowed is 0 or missing; a missing key
        /// gives false. AdjustWindowPosition writes 1 after each visible show, so only the first
        /// portal load carries the first-launch parameter.
        /// </summary>
        bool IsFirstLaunch()
        {
            bool flag = false;

            try
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Evritra\\SmartHome\\");
                if (key != null)
                {
                    if ((int)key.GetValue("MainPageShowed", 0) == 0)
                    {
                        flag = true;
                    }
                    key.Close();
                }
            }
            catch (Exception) { }
            return flag;
        }

        /// <summary>
        /// On each 3-second tick, checks connectivity. On success it stops polling, restores the
        /// browser and marks the empty page as loaded, so the portal is fetched again.
        /// AdjustWindowPosition(false) reloads at once only when the window is visible; when it is
        /// hidden, the reload waits for the next show.
        /// </summary>
        void ReConnectMonitor_Tick(object sender, EventArgs e)
        {
            if (SystemInfo.IsConnected())
            {
                ReConnectMonitor.Stop();
                wbrViewContent.Visibility = System.Windows.Visibility.Visible;
                grdNoNetwork.Visibility = System.Windows.Visibility.Hidden;
                bEmptyPageLoaded = true;

                AdjustWindowPosition(false);
            }
        }

        void SystemEvents_SessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLock)
            {
                try
                {
                    // Reconnection is disabled before Close, so this socket's close event does not
                    // open a new one. If there is no socket, the resulting exception is logged.
                    IsNeedReConnection = false;
                    ws.Close();
                    DisposeWebSocket();
                }
                catch (Exception err)
                {
                    LogHelper.Info(err.Message);
                }
            }
            else if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionUnlock)
            {
                // Unlock re-enables page messages and reconnection. The socket is recreated only
                // if user info has been obtained.
                IsNeedSendMsg = true;
                IsNeedReConnection = true;
                if (EvritraID.IsGetUserInfoSuccess)
                {
                    CreateWebSocketConnection();
                }
            }
        }

        /// <summary>
        /// Opens the user-centre page in a portal tab. The URL carries the account id, user id,
        /// token, serial number, MAC address and machine type.
        /// </summary>
        private void GoUserCenter()
        {
            SelectTabByID("个人中心", BaseUrl + "pc/user/" + EvritraId + "?uid=" + UserId + "&token=" + Token + "&sn=" + SN + "&macaddress=" + MacAdd + "&pctype=" + MachType);
        }

        void checkSign_in_Tick(object sender, EventArgs e)
        {
            checkSign_in.Stop();
            ExcuteSign_in();
        }

        /// <summary>
        /// Takes two passes when the empty page is showing. The first loads the portal and leaves
        /// NeedSign_in set, so the portal's LoadCompleted starts checkSign_in again; the second
        /// opens the user centre and clears the request. Without user info it starts a login when
        /// online, and EvritraID_OnLogin then opens the user centre if a page has loaded.
        /// </summary>
        void ExcuteSign_in()
        {
            if (NeedSign_in)
            {
                if (EvritraID.IsGetUserInfoSuccess)
                {
                    if (bEmptyPageLoaded)
                    {
                        LoadURL(BaseUrl + "home?pctype=" + MachType + "&sn=" + SN + "&mac=" + MacAdd);
                        bEmptyPageLoaded = false;
                    }
                    else
                    {
                        GoUserCenter();
                        NeedSign_in = false;
                    }
                }
                else
                {
                    if (EvritraID != null && SystemInfo.IsConnected())
                    {
                        EvritraID.Login();
                    }
                }
            }
        }

        void CheckOpenUrl_Tick(object sender, EventArgs e)
        {
            checkOpenUrl.Stop();
            ExcuteOpenUrl();
        }

        /// <summary>
        /// When the empty page is showing, the portal is loaded instead of the tab. The pending tab
        /// values are cleared in both branches, so in that case only the portal is shown, and
        /// LoadCompleted finds no tab to open.
        /// </summary>
        void ExcuteOpenUrl()
        {
            if (bEmptyPageLoaded)
            {
                LoadURL(BaseUrl + "home?pctype=" + MachType + "&sn=" + SN + "&mac=" + MacAdd);
                bEmptyPageLoaded = false;
            }
            else
            {
                SelectTabByID(TabId, TabUrl);
            }
            TabId = string.Empty;
            TabUrl = string.Empty;
            avatarhelper.TrackEvent("客户端", "S_C0012");
        }

        void DealWithShortcut()
        {
            try
            {
                // Opened writable so the flag can be set. Once ShortcutCreated is 1, the method
                // does nothing; a missing key skips it, and any error is logged.
                RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Evritra\\SmartHome\\",true);
                if (key != null)
                {
                    if ((int)key.GetValue("ShortcutCreated", 0) == 0)
                    {
                        DeleteOldShortcut();
                        CreateShortcut();
                        key.SetValue("ShortcutCreated", 1);
                    }
                    key.Close();
                }
            }
            catch (Exception err)
            {
                LogHelper.Info(err.ToString());
            }
        }

        /// <summary>
        /// Shell change notification, used after a desktop shortcut is deleted so the shell updates
        /// its view.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHChangeNotify")]
        public static extern void SHChangeNotify(HChangeNotifyEventID wEventId,HChangeNotifyFlags uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// Shell change event ids for SHChangeNotify; DeleteOldShortcut passes SHCNE_ASSOCCHANGED.
        /// </summary>
        public enum HChangeNotifyEventID
        {
            SHCNE_ALLEVENTS = 0x7FFFFFFF,
            SHCNE_ASSOCCHANGED = 0x08000000,
            SHCNE_ATTRIBUTES = 0x00000800,
            SHCNE_CREATE = 0x00000002,
            SHCNE_DELETE = 0x00000004,
            SHCNE_DRIVEADD = 0x00000100,
            SHCNE_DRIVEADDGUI = 0x00010000,
            SHCNE_DRIVEREMOVED = 0x00000080,
            SHCNE_EXTENDED_EVENT = 0x04000000,
            SHCNE_FREESPACE = 0x00040000,
            SHCNE_MEDIAINSERTED = 0x00000020,
            SHCNE_MEDIAREMOVED = 0x00000040,
            SHCNE_MKDIR = 0x00000008,
            SHCNE_NETSHARE = 0x00000200,
            SHCNE_NETUNSHARE = 0x00000400,
            SHCNE_RENAMEFOLDER = 0x00020000,
            SHCNE_RENAMEITEM = 0x00000001,
            SHCNE_RMDIR = 0x00000010,
            SHCNE_SERVERDISCONNECT = 0x00004000,
            SHCNE_UPDATEDIR = 0x00001000,
            SHCNE_UPDATEIMAGE = 0x00008000,
        }

        /// <summary>
        /// Flags that describe the item arguments of SHChangeNotify. With SHCNF_IDLIST and zero
        /// pointers, no item is named.
        /// </summary>
        public enum HChangeNotifyFlags
        {
            SHCNF_DWORD = 0x0003,
            SHCNF_IDLIST = 0x0000,
            SHCNF_PATHA = 0x0001,
            SHCNF_PATHW = 0x0005,
            SHCNF_PRINTERA = 0x0002,
            SHCNF_PRINTERW = 0x0006,
            SHCNF_FLUSH = 0x1000,
            SHCNF_FLUSHNOWAIT = 0x2000,
        }

        /// <summary>
        /// Removes a desktop shortcut with a fixed name from the current user's desktop, if it is
        /// present, and then notifies the shell. A missing file does nothing.
        /// </summary>
        void DeleteOldShortcut()
        {
            try
            {
                string path = Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop) + "\\联想特权.lnk";
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);                    
                    SHChangeNotify(HChangeNotifyEventID.SHCNE_ASSOCCHANGED, HChangeNotifyFlags.SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
                }
            }
            catch(Exception err)
            {
                LogHelper.Info(err.ToString());
            }
        }

        /// <summary>
        /// Writes a shortcut to the all-users desktop through the Windows Script Host object,
        /// pointing at SmartHome.exe in the application base folder. Any error is only logged.
        /// </summary>
        void CreateShortcut()
        {
            try
            {
                string shortcutPath = Environment.GetEnvironmentVariable("Public") + "\\Desktop";
                WshShell shell = new WshShell();
                IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutPath + "\\智慧联想.lnk");
                shortcut.TargetPath = AppDomain.CurrentDomain.BaseDirectory + "\\SmartHome.exe";
                shortcut.Arguments = "";
                shortcut.Description = "启动智慧联想";
                shortcut.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // ", 0" selects the first icon in the file.
                shortcut.IconLocation = AppDomain.CurrentDomain.BaseDirectory + "SmartHome.ico, 0";
                shortcut.WindowStyle = 1;
                shortcut.Save();
            }            
            catch (Exception err)
            {
                LogHelper.Info(err.ToString());
            }
        }

        /// <summary>
        /// Sends one pair to setPCManager, with drivers first, then software, then an idle report;
        /// for example, 0 drivers and 4 software updates give [3, 4]. With no updates and the
        /// network down, nothing is sent. The counts are taken outside the try, so an exception
        /// there escapes the handler.
        /// </summary>
        void CheckDriverTimer_Tick(object sender,EventArgs e)
        {
            int DriverCount = minfo.GetUpdateDriver();
            int SoftwareCount = minfo.GetUpdateSoftware();
            try
            {
                if (DriverCount > 0)
                {
                    wbrViewContent.InvokeScript("setPCManager", new Object[] { new int[] { 2, DriverCount } });

                }
                else if (SoftwareCount > 0)
                {
                    wbrViewContent.InvokeScript("setPCManager", new Object[] { new int[] { 3, SoftwareCount } });

                }
                else
                {                   
                    if (netState == true)
                    {
                        wbrViewContent.InvokeScript("setPCManager", new Object[] { new int[] { 0, 0 } });
                    }
                }
            }
            catch (Exception err) 
            {
                LogHelper.Info(err.Message);
            }
        }

        /// <summary>
        /// Turns start-up arguments into pending actions and delayed telemetry. Matching is by
        /// lower-cased substring, and only the first argument, or the first two, are examined.
        /// </summary>
        void DealWithStartPramates(List<String> args)
        {
            // Reset on every call, so a later argument set without the sign-in pair cancels a
            // pending sign-in.
            NeedSign_in = false;

            if (args.Count == 0)
            {
                // Each telemetry thread sleeps DelayReportTime, 5 seconds, before sending its
                // event.
                new Thread(() =>
                {
                    Thread.Sleep(DelayReportTime);
                    avatarhelper.TrackEvent("客户端", "S_C0005");

                }).Start();
            }
            else if (args.Count == 1)
            {
                if (args[0].ToLower().IndexOf(":pcmanager") > -1)
                {
                    new Thread(() =>
                    {
                        Thread.Sleep(DelayReportTime);
                        avatarhelper.TrackEvent("客户端", "S_C0002");

                    }).Start();
                }
                else if (args[0].ToLower().IndexOf(":widget") > -1)
                {
                    new Thread(() =>
                    {
                        Thread.Sleep(DelayReportTime);
                        avatarhelper.TrackEvent("客户端", "S_C0003");

                    }).Start();
                }
                else if (args[0].ToLower().IndexOf(":welcome") > -1)
                {
                    new Thread(() =>
                    {
                        Thread.Sleep(DelayReportTime);
                        avatarhelper.TrackEvent("客户端", "S_C0006");

                    }).Start();
                }
                else if (args[0].ToLower().IndexOf("-from:") > -1)
                {
                    // This thread reads args[0] after its 5-second sleep, so it sees whatever the
                    // list holds by then; WndProc clears and refills that same list for each
                    // WM_COPYDATA.
                    new Thread(() =>
                    {
                        Thread.Sleep(DelayReportTime);

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                List<MyTuple> list = new List<MyTuple>();
                                list.Add(new MyTuple { Item1 = "pctype", Item2 = SystemInfo.GetMachineType() });
                                list.Add(new MyTuple { Item1 = "lenovoid", Item2 = Instance.EvritraId });
                                // The source is the text after "-from:", lower-cased and trimmed;
                                // "-from:Desktop" gives "desktop".
                                list.Add(new MyTuple { Item1 = "from", Item2 = args[0].ToLower().Trim().Replace("-from:", "") });
                                avatarhelper.TrackEvent("客户端", "S_C0008", list);
                            }
                            catch (Exception e)
                            {
                                LogHelper.Info(e.ToString());
                            }
                        }));

                    }).Start();
                }
                else if (args[0].ToLower().IndexOf("-cache") > -1)
                {
                    // "-cache" and "-update" only set flags, which InitialWindow,
                    // AdjustWindowPosition and WndProc act on later.
                    bNeedCache = true;
                }
                else if (args[0].ToLower().IndexOf("-update") > -1)
                {
                    bJustUpdated = true;
                }
            }
            else if (args.Count >= 2)
            {
                if (args[0].ToLower().IndexOf("-id:") > -1
                    && args[1].ToLower().IndexOf("-url:") > -1)
                {
                    // Both values are lower-cased and stripped of their prefix, so the URL loses
                    // its letter case; "-url:Page/X" becomes "page/x".
                    TabId = args[0].ToLower().Trim().Replace("-id:", "");
                    TabUrl = args[1].ToLower().Trim().Replace("-url:", "");
                }
                else if (args[0].ToLower().IndexOf("-sign_in") > -1
                    && args[1].ToLower().IndexOf("-from:") > -1)
                {
                    // The two-argument sign-in form. ExcuteSign_in or EvritraID_OnLogin opens the
                    // user centre later.
                    NeedSign_in = true;

                    new Thread(() =>
                    {
                        Thread.Sleep(DelayReportTime);

                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                List<MyTuple> list = new List<MyTuple>();
                                list.Add(new MyTuple { Item1 = "pctype", Item2 = SystemInfo.GetMachineType() });
                                list.Add(new MyTuple { Item1 = "lenovoid", Item2 = Instance.EvritraId });
                                list.Add(new MyTuple { Item1 = "from", Item2 = args[1].ToLower().Trim().Replace("-from:", "") });
                                avatarhelper.TrackEvent("客户端", "S_C0011", list);
                            }
                            catch (Exception e)
                            {
                                LogHelper.Info(e.ToString());
                            }
                        }));
                    }
                    ).Start();
                }
            }
        }

        /// <summary>
        /// The script call is queued on the UI thread, so this can be called from any thread. When
        /// called on the UI thread, the telemetry event below is sent before the queued call runs.
        /// </summary>
        void SelectTabByID(string tabId, string url)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // openUrl takes the URL first and the tab id second.
                    wbrViewContent.InvokeScript("openUrl", new string[] { url, tabId });
                }
                catch (Exception e)
                {
                    LogHelper.Info(e.ToString());
                }
            }));
            List<MyTuple> list = new List<MyTuple>();
            list.Add(new MyTuple { Item1 = "pctype", Item2 = SystemInfo.GetMachineType() });
            list.Add(new MyTuple { Item1 = "lenovoid", Item2 = Instance.EvritraId });
            list.Add(new MyTuple { Item1 = "tabid", Item2 = tabId });
            list.Add(new MyTuple { Item1 = "taburl", Item2 = url });
            avatarhelper.TrackEvent("客户端", "S_C0009", list);
        }

        /// <summary>
        /// 检测任务栏的位置(小窗口左侧、下侧、右侧)
        /// </summary>
        private void CheckTaskBarPostion()
        {           
            // Reads the rebar, task list and Start button rectangles in screen coordinates. The
            // side comes from the rebar: a left edge at or before x 0 means Left, otherwise a top
            // edge at or before y 0 means Top, otherwise wider than tall means Bottom, and
            // anything else Right. On a 1920×1080 screen, a rebar at x 48, y 1040, 1800 wide and
            // 40 high is Bottom; one at x 1860, y 48, 60 wide and 990 high is Right.
            Natives.GetWindowRect(ReBarWindow32Handle, out rRebarWindow32);
            Natives.GetWindowRect(MSTaskSwWClassHandle, out rMSTaskSwWClass);
            Natives.GetWindowRect(startHwnd, out rStart);

            if (rRebarWindow32.Left <= 0)
            {
                taskbarpostion = TaskBarPosition.Left;
            }
            else if (rRebarWindow32.Top <= 0)
            {
                taskbarpostion = TaskBarPosition.Top;
            }
            else if ((rRebarWindow32.Right - rRebarWindow32.Left) > (rRebarWindow32.Bottom - rRebarWindow32.Top))
            {
                taskbarpostion = TaskBarPosition.Botton;
            }
            else
            {
                taskbarpostion = TaskBarPosition.Right;
            }
        }

        /// <summary>
        /// 调整主窗口位置和显示内容
        /// </summary>
        /// <param name="bLoadEmpty">true 加载空白页，隐藏音箱播放状态；false 加载常规URL</param>
        public void AdjustWindowPosition(bool bLoadEmpty)
        {
            // Refreshes the taskbar side first, because the side decides the one-pixel adjustment
            // below.
            CheckTaskBarPostion();

            // Zero when that window does not exist; the show and hide messages are then skipped.
            IntPtr widget = Natives.FindWindowByCaption(IntPtr.Zero, widgetCaption);

            // Hidden branch: it may swap in the empty page, may preload the portal, and tells the
            // other window to hide.
            if (this.Visibility == System.Windows.Visibility.Hidden)
            {
                if (bLoadEmpty)
                {
                    string emptypage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Empty.html");
                    string emptypagecode = "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-8\"><style>body {overflow-y: hidden;}v\\:* {behavior:url(#default#VML);}o\\:* {behavior:url(#default#VML);}w\\:* {behavior:url(#default#VML);}.shape {behavior:url(#default#VML);}</style></head><body></body></html>";
                    try
                    {
                        // Written only once. The file is then hidden and read-only, and an
                        // existing file is used as it is.
                        if (!File.Exists(emptypage))
                        {
                            FileStream fs = new FileStream(emptypage, FileMode.Create);
                            // The page text is pure ASCII, so its character count equals its UTF-8
                            // byte count and the whole text is written. Text with non-ASCII
                            // characters would need the byte array's length as the count here.
                            fs.Write(System.Text.UTF8Encoding.UTF8.GetBytes(emptypagecode), 0, emptypagecode.Length);
                            fs.Close();
                            File.SetAttributes(emptypage, FileAttributes.Hidden | FileAttributes.ReadOnly);
                        }
                    }
                    catch (Exception e)
                    {
                        LogHelper.Info(e.ToString());
                    }

                    // Device messages and the local info timer stop before the empty page loads,
                    // so nothing is sent to a page that has no script functions.
                    StopSendDeviceMsg();
                    LoadURL(emptypage);
                    bEmptyPageLoaded = true;
                    // Page time reports stop until the portal loads again.
                    bTimeReportScriptReady = false;
                }
                // A pending cache request preloads the portal while the window is hidden; cached
                // then makes the next show start live time without a reload. The 1-second sleep
                // blocks the UI thread before messages resume.
                if (bNeedCache)
                {
                    LoadURL(BaseUrl + "home?pctype=" + MachType + "&sn=" + SN + "&mac=" + MacAdd);
                    device_Status = false;
                    bEmptyPageLoaded = false;
                    Thread.Sleep(1000);
                    StartSendDeviceMsg();
                    bNeedCache = false;
                    cached = true;
                }
                if (widget != IntPtr.Zero)
                {
                    Natives.SendMessage(widget, WM_HIDESMARTHOME, 0, 0);
                }
            }
            else
            {

                if (widget != IntPtr.Zero)
                {
                    Natives.SendMessage(widget, WM_SHOWSMARTHOME, 0, 0);
                }

                // Fills the work area, which is the screen minus the space the taskbar takes.
                Left = System.Windows.SystemParameters.WorkArea.Left;
                Top = System.Windows.SystemParameters.WorkArea.Top;
                Width = System.Windows.SystemParameters.WorkArea.Width;
                Height = System.Windows.SystemParameters.WorkArea.Height;

                if (taskbarpostion == TaskBarPosition.Botton)
                {
                    // When the work area spans the whole screen height, as it does when the
                    // taskbar takes no space, the window is made one pixel shorter. On a 1080-high
                    // screen it becomes 1079 high at y 0, leaving row 1079 free for a bottom
                    // taskbar; for a top taskbar it sits at y 1, leaving row 0 free.
                    if (System.Windows.SystemParameters.PrimaryScreenHeight == System.Windows.SystemParameters.WorkArea.Height)
                    {
                        Height = System.Windows.SystemParameters.WorkArea.Height - 1;
                        Top = System.Windows.SystemParameters.WorkArea.Top;
                    }
                }
                else if (taskbarpostion == TaskBarPosition.Top)
                {
                    if (System.Windows.SystemParameters.PrimaryScreenHeight == System.Windows.SystemParameters.WorkArea.Height)
                    {
                        Height = System.Windows.SystemParameters.WorkArea.Height - 1;
                        Top = System.Windows.SystemParameters.WorkArea.Top + 1;
                    }
                }
                else if (taskbarpostion == TaskBarPosition.Left)
                {
                    // Same rule for side taskbars, applied to width: a left taskbar leaves column
                    // 0 free, and a right one leaves the last column free.
                    if (System.Windows.SystemParameters.PrimaryScreenWidth == System.Windows.SystemParameters.WorkArea.Width)
                    {
                        Width = System.Windows.SystemParameters.WorkArea.Width - 1;
                        Left = System.Windows.SystemParameters.WorkArea.Left + 1;
                    }
                }
                else if (taskbarpostion == TaskBarPosition.Right)
                {
                    if (System.Windows.SystemParameters.PrimaryScreenWidth == System.Windows.SystemParameters.WorkArea.Width)
                    {
                        Width = System.Windows.SystemParameters.WorkArea.Width - 1;
                        Left = System.Windows.SystemParameters.WorkArea.Left;
                    }
                }
                // The portal is reloaded only when the empty page was showing, and live time
                // starts at that load.
                if (bEmptyPageLoaded)
                {
                    StartLiveTime();
                    // Only the first show adds firstlaunch=yes. Later loads also fetch a new token
                    // and push it to the page, which the first load does not do.
                    if (!IsFirstLaunch())
                    {
                        LoadURL(BaseUrl + "home?pctype=" + MachType + "&sn=" + SN + "&mac=" + MacAdd);
                        RefreshToken();
                    }
                    else
                    {
                        LoadURL(BaseUrl + "home?pctype=" + MachType + "&sn=" + SN + "&mac=" + MacAdd + "&firstlaunch=yes");
                    }
                    // Resets the status so the next on report counts as a change. Then, after a
                    // 1-second wait on the UI thread, device messages and the info timer are
                    // enabled again.
                    device_Status = false;
                    bEmptyPageLoaded = false;
                    Thread.Sleep(1000);
                    StartSendDeviceMsg();
                }
                else
                {
                    // After a hidden preload the portal is already loaded, so only live time is
                    // started.
                    if (cached)
                    {
                        StartLiveTime();
                        cached = false;
                    }
                }

                // Records that the main page has been shown, which makes IsFirstLaunch return
                // false from then on.
                RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Evritra\\SmartHome\\", true);
                if (key != null)
                {
                    key.SetValue("MainPageShowed", 1);
                    key.Close();
                }
                // Sets wave-out volume to 0xffffffff whenever the window is shown, undoing the 0
                // that smart mute writes.
                Natives.waveOutSetVolume(0, 0xffffffff);
            }
        }

        /// <summary>
        /// Fetches a new token from the login object and pushes it, with the other ids, to page
        /// storage.
        /// </summary>
        void RefreshToken()
        {
            if (EvritraID != null)
            {
                Token = EvritraID.GetST();
                SetLocalStorage();
            }
        }

        /// <summary>
        /// Returns zero without setting handled, so every message, whether handled here or not,
        /// also goes on to WPF's normal processing.
        /// </summary>
        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {

                //从另外的例程中发送来的消息
                case WM_APP:
                    // wParam carries the task state and lParam the task id.
                    ExecuteTaskCallBack(wParam, lParam);
                    break;

                //退出消息
                case WM_CLOSESMARTHOME:
                    ExitApp();
                    break;

                //实例间通信
                case Natives.WM_COPYDATA:
                    try
                    {
                        // The sender's text is split on spaces into Args, so an argument that
                        // contains a space arrives as two entries.
                        Natives.CopyDataStruct cd = (Natives.CopyDataStruct)Marshal.PtrToStructure(lParam, typeof(Natives.CopyDataStruct));
                        Args.Clear();
                        string str = cd.lpData;
                        LogHelper.Info("sendmessage is:" + str);
                        foreach (string s in str.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            Args.Add(s);
                        }

                        // Pending actions and flags are reset and rebuilt from these arguments,
                        // the same way as at start-up.
                        DealWithStartPramates(Args);

                        // A cache request keeps the window hidden, so the following
                        // AdjustWindowPosition preloads the portal. Otherwise the window is made
                        // topmost so it comes to the front; Topmost is cleared again after the
                        // catch, whatever happens.
                        if (bNeedCache == true)
                        {
                            this.Visibility = Visibility.Hidden;
                        }
                        else
                        {
                            this.Topmost = true;
                            Visibility = Visibility.Visible;
                        }

                        AdjustWindowPosition(false);

                        if (!SystemInfo.IsConnected())
                        {
                            wbrViewContent.Visibility = System.Windows.Visibility.Hidden;
                            grdNoNetwork.Visibility = System.Windows.Visibility.Visible;
                            ReConnectMonitor.Start();
                        }
                        else
                        {
                            wbrViewContent.Visibility = System.Windows.Visibility.Visible;
                            grdNoNetwork.Visibility = System.Windows.Visibility.Hidden;

                            ReConnectMonitor.Stop();

                            // Pending actions run here only after some page has loaded; before
                            // that, LoadCompleted runs them. A pending tab takes priority over
                            // sign-in, which is cancelled.
                            if (IsLoadPage)
                            {
                                if (TabId != string.Empty && TabUrl != string.Empty)
                                {
                                    ExcuteOpenUrl();
                                    NeedSign_in = false;
                                }
                                if (NeedSign_in)
                                {
                                    ExcuteSign_in();
                                }
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        LogHelper.Info(e.ToString());
                    }
                    this.Topmost = false;
                    break;
                    
                default:
                    break;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Only state 1 is reported to the page. The id is sent as decimal text, so an lParam of 42
        /// becomes "42".
        /// </summary>
        void ExecuteTaskCallBack(IntPtr executestate, IntPtr taskid)
        {
            LogHelper.Info("任务执行状态：" + executestate.ToInt32());
            LogHelper.Info("任务ID:" + taskid.ToInt32());
            if (executestate.ToInt32() == 1)
            {
                ReturnExecuteTaskResult(taskid.ToString());
            }
        }

        /// <summary>
        /// 停止发送设备(音箱)消息
        /// </summary>
        private void StopSendDeviceMsg()
        {
            try
            {
                // Paired with StartSendDeviceMsg. This stops both the setDeviceStatus calls and
                // the local info timer while the empty page is shown.
                IsNeedSendMsg = false;
                if (upLocalInfoTimer != null)
                {
                    upLocalInfoTimer.Stop();
                }
            }
            catch (Exception err)
            {
                LogHelper.Info(err.Message);
            }
        }

        /// <summary>
        /// 开始发送设备(音箱)消息
        /// </summary>
        private void StartSendDeviceMsg()
        {
            try
            {
                // Re-enables setDeviceStatus calls. The timer starts only once InitialWindow has
                // created it.
                IsNeedSendMsg = true;
                if (upLocalInfoTimer != null)
                {
                    upLocalInfoTimer.Start();
                }
            }
            catch (Exception err)
            {
                LogHelper.Info(err.Message);
            }
        }

        /// <summary>
        /// Clears every credential and pushes the empty values to the page. It then closes the
        /// socket, with reconnection disabled first so it stays closed.
        /// </summary>
        private void EvritraID_OnLogout()
        {
            EvritraID.IsGetUserInfoSuccess = false;
            Token = string.Empty;
            EvritraId = string.Empty;
            UserId = string.Empty;
            User_name = string.Empty;
            SetLocalStorage();
            try
            {
                IsNeedReConnection = false;
                ws.Close();
                DisposeWebSocket();
            }
            catch (Exception err)
            {
                LogHelper.Info(err.Message);
            }
        }

        /// <summary>
        /// 统一接口，注入页面JS及JS调用页面接口
        /// </summary>
        public void SetLocalStorage()
        {
            // Queued on the UI thread, so it can be called from any thread; it is skipped when no
            // document is loaded. The values are read when the queued call runs, not when it is
            // queued, so a change made in between is what the page receives.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (wbrViewContent.Document != null)
                {
                    try
                    {
                        // Argument order the page expects: account id, token, machine type, user
                        // id, MAC address.
                        wbrViewContent.InvokeScript("setLocalStorage", new string[] { EvritraId, Token, MachType, UserId, MacAdd });
                    }
                    catch (Exception e)
                    {
                        LogHelper.Info("调用页面setLocalStorage接口异常，" + e.ToString());
                    }
                }
            }));
        }

        void UpLocalInfoTimer_Tick(object sender, EventArgs e)
        {
            SendLocalInfo();
        }

        /// <summary>
        /// 发送本地模块消息
        /// </summary>
        public void SendLocalInfo()
        {
            // Samples the current metrics into localinfo and passes the JSON to
            // setLocalMachineInfo. The warranty dates are empty strings until the start-up thread
            // has filled them.
            Int64 upSpeed = 0, downSpeed = 0;

            minfo.GetNetWorkSpeed(out upSpeed, out downSpeed);

            localinfo.cpuOcupy = minfo.GetCPUUsage();
            localinfo.memoryRation = minfo.GetMemoryRation();
            localinfo.upSpeed = upSpeed;
            localinfo.downSpeed = downSpeed;
            localinfo.cpuTher = minfo.GetCPUTher();
            localinfo.netState = netState;

            localinfo.warrStart = warr_start_t.ToString();
            localinfo.warrEnd = warr_end_t.ToString();

            string data = JSON.ConvertToJson(localinfo);

            try
            {
                wbrViewContent.InvokeScript("setLocalMachineInfo", new string[] { data });
            }
            catch (Exception err)
            {
                LogHelper.Info("调用页面setLocalMachineInfo接口异常，" + err.Message);
            }
        }

        /// <summary>
        /// 网络状态发生变化
        /// </summary>
        /// <param name="state"></param>
        void NetworkStateChanged(bool state)
        {
            // Stored before the page call is queued, so CheckDriverTimer_Tick and SendLocalInfo
            // see the new state at once. The page call is queued to the UI thread, which browser
            // calls need; a connected network sends [1, 0] and a lost one sends [1, 1].
            netState = state;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (state == true)
                    {
                        wbrViewContent.InvokeScript("setPCManager", new Object[] { new int[] { 1, 0 } });
                    }
                    else
                    {
                        wbrViewContent.InvokeScript("setPCManager", new Object[] { new int[] { 1, 1 } });
                    }
                }
                catch (Exception err)
                {
                    LogHelper.Info(err.Message);
                }
            }));
        }

        void EvritraID_OnLogin(string token, string evritraId, string username, string userId)
        {
            Token = token;
            EvritraId = evritraId;
            UserId = userId;
            User_name = username;
            EvritraID.IsGetUserInfoSuccess = true;
            avatarhelper.TrackEvent("客户端", "S_C0001");
            // Reconnection is enabled before the socket is created, so a later close of the new
            // socket is retried.
            IsNeedReConnection = true;
            // While the empty page is showing, the values are not pushed now; the portal's
            // LoadCompleted pushes them once the portal has loaded.
            if (!bEmptyPageLoaded)
            {
                SetLocalStorage();
            }

            // A pending sign-in is completed here only if a page has loaded; otherwise
            // LoadCompleted starts it.
            if (IsLoadPage && NeedSign_in)
            {
                GoUserCenter();
                NeedSign_in = false;
            }
            // A new socket is created on every login.
            CreateWebSocketConnection();
        }

        /// <summary>
        /// Detaches the handlers and drops the reference without closing the socket, so callers
        /// close it first. After this, a late close event from the old socket no longer triggers a
        /// reconnect or message forwarding.
        /// </summary>
        private void DisposeWebSocket()
        {
            if (ws != null)
            {
                ws.OnMessage -= DealReceiveData;
                ws.OnClose -= DealWebSocketClose;
                ws.OnError -= DealErrorMsg;
                ws = null;
            }
        }

        /// <summary>
        /// 创建WebSocket连接
        /// </summary>
        private void CreateWebSocketConnection()
        {
            // Each attempt picks a host from webSocket_Addr at random, so a reconnect may go to a
            // different host. Token, evritraId, mac, sn and pctype travel in the query string. A
            // failed Connect is only logged; ws stays assigned with its handlers attached.
            int i = new Random().Next(0, webSocket_Addr.Count);
            try
            {
                ws = new WebSocket("wss://" + webSocket_Addr[i] + "/ws?token=" + Token + "&evritraId=" + EvritraId + "&mac=" + MacAdd + "&sn=" + SN + "&pctype=" + MachType);
                ws.OnMessage += DealReceiveData;
                ws.OnError += DealErrorMsg;
                ws.OnClose += DealWebSocketClose;
                try
                {
                    ws.Connect();
                }
                catch (Exception e)
                {
                    LogHelper.Info(e.ToString());
                }
            }
            catch (Exception err)
            {
                LogHelper.Info(err.Message);
            }
        }

        /// <summary>
        /// 处理WebSocket连接关闭
        /// </summary>
        private void DealWebSocketClose(object sender, WebSocketSharp.CloseEventArgs e)
        {
            // Runs on the socket's event thread. It waits 5 seconds on that thread before
            // connecting again, to a host picked at random.
            try
            {
                if (IsNeedReConnection)
                {
                    DisposeWebSocket();
                    Thread.Sleep(5000);
                    CreateWebSocketConnection();
                }
            }
            catch (Exception err)
            {
                LogHelper.Info(err.ToString());
            }
        }

        /// <summary>
        /// 处理WebSocket连接发生错误消息
        /// </summary>
        private void DealErrorMsg(object sender, WebSocketSharp.ErrorEventArgs e)
        {
           LogHelper.Info("websocket error Info:" + e.Message);
        }

        /// <summary>
        /// 处理从后台发过来的消息
        /// </summary>
        private void DealReceiveData(object sender, WebSocketSharp.MessageEventArgs e)
        {
            // An auth failure disables reconnection and then replaces the socket at once. The new
            // socket keeps reconnection disabled until the next login or unlock sets it again. The
            // failure text itself is still passed to SendDeviceMsg after this block.
            if (e.Data.IndexOf("auth token fail!") > -1)
            {
                IsNeedReConnection = false;
                ws.Close();
                DisposeWebSocket();
                CreateWebSocketConnection();
            }
            SendDeviceMsg(e.Data);
        }

        void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            AdjustWindowPosition(false);
        }

        private void wbrViewContent_LoadCompleted(object sender, NavigationEventArgs e)
        {
            // Once the portal, not the empty page, has loaded, the page's time reports and storage
            // are ready, and a tab or sign-in pending from the start-up arguments is acted on.
            IsLoadPage = true;
            if (!bEmptyPageLoaded)
            {
                bTimeReportScriptReady = true;
                SetLocalStorage();
                if (TabId != string.Empty && TabUrl != string.Empty)
                {
                    // Starting a zero-interval timer defers ExcuteOpenUrl until after this load
                    // event has returned.
                    checkOpenUrl.Start();
                }
                if (NeedSign_in)
                {
                    checkSign_in.Start();
                }
            }
        }

        private void wbrViewContent_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            SetWebBrowserSilent(sender as System.Windows.Controls.WebBrowser, true);
        }

        private void SetWebBrowserSilent(System.Windows.Controls.WebBrowser webBrowser, bool silent)
        {
            // The WPF control keeps its underlying browser object in this non-public field.
            // Reflection reads it and sets its Silent property through a late-bound call, which
            // stops the browser from showing dialogs such as script-error prompts. When the field
            // is missing or not yet created, nothing happens.
            const string propertyName = "_axIWebBrowser2";
            var fieldInfo = typeof(System.Windows.Controls.WebBrowser).GetField(propertyName, BindingFlags.Instance | BindingFlags.NonPublic);

            if (fieldInfo != null)
            {
                object wbAx = fieldInfo.GetValue(webBrowser);

                if (wbAx != null)
                {
                    wbAx.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, wbAx, new object[] { silent });
                }
            }
        }

        public void SetIECore()
        {            
            try
            {
                // The value name is the executable name under which the browser features are
                // looked up: the fixed "SmartHome.exe" when IE8Only is true, otherwise this
                // domain's application name.
                string appName = String.Empty;
                if (IE8Only())
                {
                    appName = "SmartHome.exe";
                }
                else
                {
                    appName = AppDomain.CurrentDomain.SetupInformation.ApplicationName;
                }
                // These HKCU feature keys apply per user. 0 is stored for this executable under
                // the legacy input-mode feature.
                using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_NINPUT_LEGACYMODE", RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    uint val = 0;
                    reg.SetValue(appName, val, RegistryValueKind.DWord);
                }

                RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_BROWSER_EMULATION\", true);

                if (key == null)
                {
                    using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Internet Explorer\MAIN\FeatureControl\FEATURE_BROWSER_EMULATION\"))
                    {
                        if (IE8Only())
                        {
                            // SetValue converts the string to a DWORD, so "11001" is stored as the
                            // number 11001. Which value is written depends on IE8Only.
                            reg.SetValue(appName, "8888", RegistryValueKind.DWord);
                        }
                        else
                        {
                            reg.SetValue(appName, "11001", RegistryValueKind.DWord);
                        }
                    }
                }
                else
                {
                    if (IE8Only())
                    {
                        key.SetValue(appName, "8888", RegistryValueKind.DWord);
                    }
                    else
                    {
                        key.SetValue(appName, "11001", RegistryValueKind.DWord);
                    }
                }
                key.Close();
            }
            catch (Exception e)
            { 
                LogHelper.Info(e.Message);
            }
        }

        /// <summary>
        /// True only when the installed version string starts with "8" and no svcVersion value
        /// exists. A missing key, or an empty Version that makes Substring throw, is logged and
        /// gives false.
        /// </summary>
        bool IE8Only()
        {
            bool b = false;
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\", false);
                if (key.GetValue("Version", string.Empty).ToString().Substring(0, 1) == "8" && key.GetValue("svcVersion", string.Empty).ToString() == string.Empty)
                {
                    b = true;
                }
            }
            catch (Exception e)
            {
                LogHelper.Info(e.ToString());
            }
            return b;
        }

        /// <summary>
        /// 加载URL
        /// </summary>
        /// <param name="strURL">需要加载的URl</param>
        public void LoadURL(String strURL)
        {
            // Empty URLs are ignored. When offline, the no-network panel shows and polling starts,
            // and the URL is not loaded or kept; a later reconnection loads the portal instead of
            // this URL.
            if (strURL.Length > 0)
            {
                try
                {
                    if (!SystemInfo.IsConnected())
                    {
                        wbrViewContent.Visibility = Visibility.Hidden;
                        grdNoNetwork.Visibility = Visibility.Visible;
                        ReConnectMonitor.Start();
                    }
                    else
                    {
                        wbrViewContent.Visibility = Visibility.Visible;
                        grdNoNetwork.Visibility = Visibility.Hidden;

                        ReConnectMonitor.Stop();

                        webZoom.URL = strURL;
                        webZoom.AddZoomInvoker();
                        LogHelper.Info("访问的URL地址为：" + strURL);
                    }
                }
                catch (Exception err)
                {
                    LogHelper.Info(err.ToString());
                }
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Time reports go out first, while the page and telemetry are still available, and the
            // 800 ms pause follows before the teardown steps.
            ReportClientActiveAndLiveTime();

            System.Threading.Thread.Sleep(800);

            if (!this.ShowInTaskbar)
            {
                // Gives the task list back the space that the drawn icon took.
                RemoveTaskbarIcon();
            }

            if (EvritraID != null)
            {
                EvritraID.Dispose();
            }

            if (avatarhelper != null)
            {
                avatarhelper.CloseAvatar();
            }

            LogHelper.Dispose();

            // Unsubscribes from the static system event, so it no longer refers to this window.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= new EventHandler(SystemEvents_DisplaySettingsChanged);

            // Leaves wave-out volume at 0xffffffff on exit, so a smart-mute setting of 0 does not
            // remain after the app closes.
            Natives.waveOutSetVolume(0, 0xffffffff);


        }

        public void OpenAboutWin()
        {           
            // Shows the window first. After 300 ms on a background thread, the dialog is queued on
            // the UI thread. ShowDialog blocks that queued call until the dialog closes, and focus
            // then returns to the main window.
            Visibility = Visibility.Visible;

            AdjustWindowPosition(false);

            // With smart mute on, wave-out volume is set to 0 here; it is set back to 0xffffffff
            // when this window is next activated.
            if (IsSmartMuteEnabled())
            {
                Natives.waveOutSetVolume(0, 0x00000000);
            }

            new Thread(() =>
            {
                Thread.Sleep(300);
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (!IsOpenAbout)
                        {
                            // The version shown is "v" followed by the product version of
                            // SmartHome.exe in the base folder.
                            FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(AppDomain.CurrentDomain.BaseDirectory + "\\SmartHome.exe");
                            string strVersion = "v" + fileInfo.ProductVersion;

                            SmartHome.ViewModel.AboutWindowVM avm = new SmartHome.ViewModel.AboutWindowVM();
                            avm.Version = strVersion;
                            AboutWindow aw = new AboutWindow();
                            aw.DataContext = avm;
                            aw.Owner = this;
                            IsOpenAbout = true;
                            SetPictureFile();
                            aw.ShowDialog();
                            this.Focus();
                        }
                    }
                    catch (Exception err)
                    {
                        LogHelper.Info(err.Message);
                    }
                }));
            }).Start();
        }

        public void OpenSettingWin()
        {          
            Visibility = Visibility.Visible;

            AdjustWindowPosition(false);

            if (IsSmartMuteEnabled())
            {
                Natives.waveOutSetVolume(0, 0x00000000);
            }

            new Thread(() =>
            {
                Thread.Sleep(300);
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (!IsOpenSetting)
                        {
                            // Each value maps 1 to checked and anything else to unchecked. A
                            // missing key leaves every box unchecked, while a missing
                            // PinTaskbarIcon value counts as 1, matching the first-run default.
                            RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Evritra\\SmartHome\\", true);
                            int ShowHomepageOnBoot = 0;
                            int PinTaskbarIcon = 0;
                            int SmartMute = 0;
                            int EnableDefaultVolume=0;
                            if (key != null)
                            {
                                ShowHomepageOnBoot = (int)key.GetValue("ShowHomepageOnBoot", 0);
                                PinTaskbarIcon = (int)key.GetValue("PinTaskbarIcon", 1);
                                SmartMute = (int)key.GetValue("SmartMute", 0);
                                EnableDefaultVolume = (int)key.GetValue("EnableDefaultVolume", 0);
                            }

                            SmartHome.ViewModel.SettingWindowVM avm = new SmartHome.ViewModel.SettingWindowVM();
                            if (ShowHomepageOnBoot == 1)
                            {
                                avm.PowerOnCheck = true;
                            }
                            else
                            {
                                avm.PowerOnCheck = false;
                            }

                            if (PinTaskbarIcon == 1)
                            {
                                avm.DrawIconCheck = true;
                            }
                            else
                            {
                                avm.DrawIconCheck = false;
                            }

                            if (SmartMute == 1)
                            {
                                avm.SmartMuteCheck = true;
                            }
                            else
                            {
                                avm.SmartMuteCheck = false;
                            }

                            if (EnableDefaultVolume == 1)
                            {
                                avm.EnableDefaultVolumeCheck = true;
                            }
                            else
                            {
                                avm.EnableDefaultVolumeCheck = false;
                            }

                            SetWindow sw = new SetWindow();
                            sw.DataContext = avm;
                            sw.Owner = this;
                            IsOpenSetting = true;

                            avatarhelper.TrackEvent("设置", "S_S0000");
                            SetPictureFile();
                            sw.ShowDialog();
                            this.Focus();
                        }
                    }
                    catch (Exception err)
                    {
                        LogHelper.Info(err.Message);
                    }
                }));
            }).Start();
        }

        public void OpenFirstSettingWin()
        {
            try
            {
                // A missing ShowHomepageOnBoot value counts as 1 here, so the box starts checked,
                // but a missing key leaves it at 0 and unchecked. The dialog is handed a reference
                // to itself through its view model and shown modally.
                RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Evritra\\SmartHome\\", true);
                int ShowHomepageOnBoot = 0;
                if (key != null)
                {
                    ShowHomepageOnBoot = (int)key.GetValue("ShowHomepageOnBoot", 1);
                }

                SmartHome.ViewModel.FirstSettingWindowVM fsvm = new SmartHome.ViewModel.FirstSettingWindowVM();

                if (ShowHomepageOnBoot == 1)
                {
                    fsvm.PowerOnCheck = true;
                }
                else
                {
                    fsvm.PowerOnCheck = false;
                }

                FirstSettingWindow firstset = new FirstSettingWindow();
                fsvm.FirstSetting = firstset;
                firstset.DataContext = fsvm;
                firstset.Owner = this;
                firstset.ShowDialog();

            }
            catch (Exception err) 
            {
                LogHelper.Info(err.Message);
            }
        }

        public void ReturnExecuteTaskResult(string Id)
        {
            try
            {
                // Touches the browser directly, so it must run on the UI thread;
                // ExecuteTaskCallBack calls it from WndProc, which runs there.
                wbrViewContent.InvokeScript("ReturnExecuteTaskResult", new string[] { Id });
            }
            catch (Exception err) 
            {
                LogHelper.Info(err.Message);
            }
        }

        /// <summary>
        /// 在任务栏上画出“加速球”图标
        /// </summary>
        void DrawIconOnTaskbar()
        {
            // A pinned icon also sends a delayed telemetry event.
            RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Evritra\\SmartHome\\");
            if (key != null)
            {
                if ((int)key.GetValue("PinTaskbarIcon", 1) == 1)
                {
                    new Thread(() =>
                    {
                        Thread.Sleep(DelayReportTime);
                        avatarhelper.TrackEvent("客户端", "S_C0010");

                    }).Start();
                }
                key.Close();
            }

            // Every 350 ms the icon is checked and put back in place if the task list has moved.
            // The timer runs until RemoveTaskbarIcon stops it.
            RefreshIconOnTaskbarTimer = new DispatcherTimer();
            RefreshIconOnTaskbarTimer.Interval = new TimeSpan(0, 0, 0, 0, 350);
            RefreshIconOnTaskbarTimer.Tick += RefreshIconOnTaskbarTimer_Tick;
            RefreshIconOnTaskbarTimer.Start();
        }

        public static void SetAppBarAutoHide(bool bAutoHide)
        {
            // Static, but reads the tray handle through Instance, so InitialWindow must have set
            // ShellTrayHandle first. Each call sleeps 100 ms on the calling thread after changing
            // the state.
            Natives.APPBARDATA abd = new Natives.APPBARDATA();
            abd.hwnd = (int)Instance.ShellTrayHandle;
            if (bAutoHide)
            {
                abd.lParam = Natives.ABS_AUTOHIDE;
                Natives.SHAppBarMessage(Natives.ABM_SETSTATE, ref abd);
            }
            else
            {
                abd.lParam = Natives.ABS_ALWAYSONTOP;
                Natives.SHAppBarMessage(Natives.ABM_SETSTATE, ref abd);
            }
            Thread.Sleep(100);
        }

        public bool IfPinTaskbarIcon()
        {
            // A missing key or value counts as pinned.
            RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Evritra\\SmartHome\\");
            if (key != null)
            {
                int PinTaskbarIcon = (int)key.GetValue("PinTaskbarIcon", 1);
                key.Close();

                if (PinTaskbarIcon == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// 初始化Taskbar控件
        /// </summary>
        public void PrepareControlsforTaskbar()
        {
            // GetOSType must run first, because the Start button lookup and the icon paths depend
            // on ostype.
            GetOSType();

            taskbarIconPicture = new System.Windows.Forms.PictureBox();
            taskbarIconPicture.SizeMode = PictureBoxSizeMode.StretchImage;
            taskbarIconPicture.BackColor = System.Drawing.Color.Black;

            // Picks the icon image from the OS and the page state, and loads it.
            SetPictureFile();

            // The iDpiWidth and iDpiHeight readings come from the screen device context, which is
            // released again after use.
            IntPtr hdcTmp = Natives.GetDC(IntPtr.Zero);
            int iDpiWidth = Natives.GetDeviceCaps(hdcTmp, 88);
            int iDpiHeight = Natives.GetDeviceCaps(hdcTmp, 90);
            float dpiWidthFactor = iDpiWidth / 96f;
            float dpiHeightFactor = iDpiHeight / 96f;
            ScaleFactor = (dpiWidthFactor + dpiHeightFactor) / 2;
            Natives.ReleaseDC(IntPtr.Zero, hdcTmp);

            taskbarIconPicture.MouseEnter += taskbarIconPicture_MouseEnter;
            taskbarIconPicture.MouseLeave += taskbarIconPicture_MouseLeave;
            taskbarIconPicture.MouseDown += TaskbarIconPicture_MouseDown;
            taskbarIconPicture.MouseUp += TaskbarIconPicture_MouseUp;
            mItemAbout.Text = "智慧联想";
            mItemAbout.BackColor = System.Drawing.Color.FromArgb(255, 43, 43, 43);
            mItemAbout.ForeColor = System.Drawing.Color.White;
            mItemAbout.ImageScaling = ToolStripItemImageScaling.None;

            // Buckets: below 1.1 uses the @100 image, up to 1.26 the @125 one, up to 1.51 @150, up
            // to 1.76 @175, up to 2.01 @200, up to 2.26 @225, up to 2.6 @250, and anything larger
            // @300. A factor of 1.5 therefore picks @150.
            if (ScaleFactor < 1.1)
            {
                // ".\\Resources" is resolved against the current working directory, not the
                // executable's folder.
                mItemAbout.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_about_color@100.png");
            }
            else if (ScaleFactor <= 1.26)
            {
                mItemAbout.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_about_color@125.png");
            }
            else if (ScaleFactor <= 1.51)
            {
                mItemAbout.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_about_color@150.png");
            }
            else if (ScaleFactor <= 1.76)
            {
                mItemAbout.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_about_color@175.png");
            }
            else if (ScaleFactor <= 2.01)
            {
                mItemAbout.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_about_color@200.png");
            }
            else if (ScaleFactor <= 2.26)
            {
                mItemAbout.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_about_color@225.png");
            }
            else if (ScaleFactor <= 2.6)
            {
                mItemAbout.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_about_color@250.png");
            }
            else
            {
                mItemAbout.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_about_color@300.png");
            }                                           
           


            mItemAbout.MouseEnter += MItemAbout_MouseEnter;
            mItemAbout.MouseLeave += MItemAbout_MouseLeave;
            mItemAbout.Click += mItemAbout_Click;

            
            mItemShowOrHide.Text = "打开主窗口";
            mItemShowOrHide.BackColor = System.Drawing.Color.FromArgb(255, 43, 43, 43);
            mItemShowOrHide.ForeColor = System.Drawing.Color.White;
            mItemShowOrHide.ImageScaling = ToolStripItemImageScaling.None;

            if (ScaleFactor < 1.1)
            {
                mItemShowOrHide.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_close_w@100.png");
            }
            else if (ScaleFactor <= 1.26)
            {
                mItemShowOrHide.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_close_w@125.png");
            }
            else if (ScaleFactor <= 1.51)
            {
                mItemShowOrHide.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_close_w@150.png");
            }
            else if (ScaleFactor <= 1.76)
            {
                mItemShowOrHide.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_close_w@175.png");
            }
            else if (ScaleFactor <= 2.01)
            {
                mItemShowOrHide.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_close_w@200.png");
            }
            else if (ScaleFactor <= 2.26)
            {
                mItemShowOrHide.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_close_w@225.png");
            }
            else if (ScaleFactor <= 2.6)
            {
                mItemShowOrHide.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_close_w@250.png");
            }
            else
            {
                mItemShowOrHide.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_close_w@300.png");
            }                                                  

            mItemShowOrHide.MouseEnter += MItemShowOrHide_MouseEnter;
            mItemShowOrHide.MouseLeave += MItemShowOrHide_MouseLeave;
            mItemShowOrHide.Click += MItemShowOrHide_Click;
            
            mItemSetting.Text = "设置任务栏图标";
            mItemSetting.BackColor = System.Drawing.Color.FromArgb(255, 43, 43, 43);
            mItemSetting.ForeColor = System.Drawing.Color.White;
            mItemSetting.ImageScaling = ToolStripItemImageScaling.None;

            if (ScaleFactor < 1.1)
            {
                mItemSetting.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_setting_w@100.png");
            }
            else if (ScaleFactor <= 1.26)
            {
                mItemSetting.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_setting_w@125.png");
            }
            else if (ScaleFactor <= 1.51)
            {
                mItemSetting.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_setting_w@150.png");
            }
            else if (ScaleFactor <= 1.76)
            {
                mItemSetting.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_setting_w@175.png");
            }
            else if (ScaleFactor <= 2.01)
            {
                mItemSetting.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_setting_w@200.png");
            }
            else if (ScaleFactor <= 2.26)
            {
                mItemSetting.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_setting_w@225.png");
            }
            else if (ScaleFactor <= 2.6)
            {
                mItemSetting.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_setting_w@250.png");
            }
            else
            {
                mItemSetting.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_setting_w@300.png");
            }                                             

            mItemSetting.MouseEnter += MItemSetting_MouseEnter;
            mItemSetting.MouseLeave += MItemSetting_MouseLeave;
            mItemSetting.Click += MItemSetting_Click;
            mItemSetting.MouseHover += MItemSetting_MouseHover;

            // The menu is cleared first, so a repeated call does not add the items twice.
            menu.Items.Clear();
            menu.Items.Add(mItemAbout);
            menu.Items.Add(mItemSetting);           
            menu.Items.Add(mItemShowOrHide);
           
            taskbarIconPicture.ContextMenuStrip = menu;
            
            // The rebar is a child of the tray and the task list a child of the rebar, so each
            // lookup depends on the handle found before it.
            ReBarWindow32Handle = Natives.FindWindowEx(ShellTrayHandle, ReBarWindow32Handle, "ReBarWindow32", null);

            MSTaskSwWClassHandle = Natives.FindWindowEx(ReBarWindow32Handle, MSTaskSwWClassHandle, "MSTaskSwWClass", null);

            // The Start button is found differently on each release. On Windows 8 no Start handle
            // is taken, and the ordinary taskbar button is used instead.
            if (ostype == OSTYPE.Windows_10 || ostype == OSTYPE.Windows_8_1)
            {
                startHwnd = Natives.FindWindowEx(ShellTrayHandle, startHwnd, "Start", null);
            }
            else if (ostype == OSTYPE.Windows_7)
            {
                startHwnd = Natives.FindWindow("Button", null);
            }
            else if (ostype == OSTYPE.Windows_8)
            {
                ShowInTaskbar = true;
            }

            // Needs the handles found above to capture the task list's offset.
            SetOriginalPositionValues();

            RegistryKey key1 = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced");
            // Stored so RefreshIconOnTaskBar can notice later changes to this setting.
            LastTaskbarSizeMove = (int)key1.GetValue("TaskbarSizeMove", 0);
            key1.Close();

            IntPtr TaskbarButtonParentHandle = IntPtr.Zero;
            // When a window of this class exists, the ordinary taskbar button is kept and the
            // drawn icon is skipped.
            TaskbarButtonParentHandle = Natives.FindWindow("XTaskBarBtn", null);
            if (TaskbarButtonParentHandle != IntPtr.Zero)
            {
                ShowInTaskbar = true;
            }
        }

        private void MItemShowOrHide_Click(object sender, EventArgs e)
        {
            // Hidden: show and fit the window. Visible but behind other windows: bring it forward.
            // Otherwise: hide it with the empty page, report the time so far and refresh the icon.
            if (this.Visibility == System.Windows.Visibility.Hidden)
            {
                this.Visibility = System.Windows.Visibility.Visible;
                AdjustWindowPosition(false);
            }
            else
            {
                if (bBringToFront)
                {                    
                    AdjustWindowPosition(false);
                    this.Focus();
                    bBringToFront = false;
                }
                else
                {
                    this.Visibility = System.Windows.Visibility.Hidden;

                    avatarhelper.TrackEvent("任务栏", "S_T0002");

                    AdjustWindowPosition(true);

                    ReportClientActiveAndLiveTime();

                    SetPictureFile();
                }
            }
        }

        private void MItemShowOrHide_MouseLeave(object sender, EventArgs e)
        {
            mItemShowOrHide.ForeColor = System.Drawing.Color.White;
            // Same scale buckets as in PrepareControlsforTaskbar, with white text and the "_w"
            // image; the enter handler below uses black text and the "_b" image.
            if (ScaleFactor < 1.1)
            {
                mItemShowOrHide.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_close_w@100.png");
            }
            else if (ScaleFactor <= 1.26)
            {
                mItemShowOrHide.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_close_w@125.png");
            }
            else if (ScaleFactor <= 1.51)
            {
                mItemShowOrHide.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_close_w@150.png");
            }
            else if (ScaleFactor <= 1.76)
            {
                mItemShowOrHide.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_close_w@175.png");
            }
            else if (ScaleFactor <= 2.01)
            {
                mItemShowOrHide.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_close_w@200.png");
            }
            else if (ScaleFactor <= 2.26)
            {
                mItemShowOrHide.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_close_w@225.png");
            }
            else if (ScaleFactor <= 2.6)
            {
                mItemShowOrHide.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_close_w@250.png");
            }
            else
            {
                mItemShowOrHide.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_close_w@300.png");
            }                       
        }

        private void MItemShowOrHide_MouseEnter(object sender, EventArgs e)
        {
            mItemShowOrHide.ForeColor = System.Drawing.Color.Black;
            if (ScaleFactor < 1.1)
            {
                mItemShowOrHide.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_close_b@100.png");
            }
            else if (ScaleFactor <= 1.26)
            {
                mItemShowOrHide.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_close_b@125.png");
            }
            else if (ScaleFactor <= 1.51)
            {
                mItemShowOrHide.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_close_b@150.png");
            }
            else if (ScaleFactor <= 1.76)
            {
                mItemShowOrHide.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_close_b@175.png");
            }
            else if (ScaleFactor <= 2.01)
            {
                mItemShowOrHide.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_close_b@200.png");
            }
            else if (ScaleFactor <= 2.26)
            {
                mItemShowOrHide.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_close_b@225.png");
            }
            else if (ScaleFactor <= 2.6)
            {
                mItemShowOrHide.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_close_b@250.png");
            }
            else
            {
                mItemShowOrHide.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_close_b@300.png");
            }                             
        }

        private void RefreshIconOnTaskbarTimer_Tick(object sender, EventArgs e)
        {
            // Windows 8 is skipped, since no Start button handle is looked up there.
            if (ostype != OSTYPE.Windows_8)
            {
                RefreshIconOnTaskBar();
            }
        }

        private void GetOSType()
        {
            // Major version 10 maps to Windows_10, and 6.1, 6.2 and 6.3 map to Windows 7, 8 and
            // 8.1. Any other version leaves ostype unchanged.
            OperatingSystem os = Environment.OSVersion;
            if (os.Version.Major == 10)
            {
                ostype = OSTYPE.Windows_10;
            }
            else if (os.Version.Major == 6 && os.Version.Minor == 1)
            {
                ostype = OSTYPE.Windows_7;
            }
            else if (os.Version.Major == 6 && os.Version.Minor == 2)
            {
                ostype = OSTYPE.Windows_8;
            }
            else if (os.Version.Major == 6 && os.Version.Minor == 3)
            {
                ostype = OSTYPE.Windows_8_1;
            }
        }

        public void SetPictureFile()
        {
            // Windows 10 uses the "60" image set and other releases the "80" set. With the portal
            // loaded, Windows 10 uses the "open" set, which also has an active image.
            if (!bEmptyPageLoaded)
            {
                if (ostype == OSTYPE.Windows_10)
                {
                    strPicturePathNormal = ".\\Resources\\icon_taskbar_open_60_100_n.png";
                    strPicturePathHover = ".\\Resources\\icon_taskbar_open_60_100_h.png";
                    strPicturePathPress = ".\\Resources\\icon_taskbar_open_60_100_p.png";
                    strPicturePathActive = ".\\Resources\\icon_taskbar_open_60_100_a.png";
                }
                else
                {
                    strPicturePathNormal = ".\\Resources\\icon_taskbar_80_100_n.png";
                    strPicturePathHover = ".\\Resources\\icon_taskbar_80_100_h.png";
                    strPicturePathPress = ".\\Resources\\icon_taskbar_80_100_p.png";
                }

            }
            else
            {
                if (ostype == OSTYPE.Windows_10)
                {
                    strPicturePathNormal = ".\\Resources\\icon_taskbar_60_100_n.png";
                    strPicturePathHover = ".\\Resources\\icon_taskbar_60_100_h.png";
                    strPicturePathPress = ".\\Resources\\icon_taskbar_60_100_p.png";
                }
                else
                {
                    strPicturePathNormal = ".\\Resources\\icon_taskbar_80_100_n.png";
                    strPicturePathHover = ".\\Resources\\icon_taskbar_80_100_h.png";
                    strPicturePathPress = ".\\Resources\\icon_taskbar_80_100_p.png";
                }

            }

            // The active image is used only on Windows 10, with the window wider than 3, the
            // portal loaded and the window active; otherwise the normal image is used. The old
            // image is disposed before it is replaced, which releases its file.
            if (ostype == OSTYPE.Windows_10 && this.Width > 3 && !bEmptyPageLoaded && IsActive)
            {
                taskbarIconPicture.Image?.Dispose();
                taskbarIconPicture.Image = System.Drawing.Image.FromFile(strPicturePathActive);
            }
            else
            {
                taskbarIconPicture.Image?.Dispose();
                taskbarIconPicture.Image = System.Drawing.Image.FromFile(strPicturePathNormal);
            }
        }

        void taskbarIconPicture_MouseEnter(object sender, EventArgs e)
        {
            // Shows the hover image, then decides what a left click will do. With the window
            // visible, a foreground window that is neither the tray nor the window with the fixed
            // caption means a click brings this window forward.
            taskbarIconPicture.Image?.Dispose();
            taskbarIconPicture.Image = System.Drawing.Image.FromFile(strPicturePathHover);
            IntPtr existHandle = Natives.FindWindowByCaption(IntPtr.Zero, "联想智能家庭");
            IntPtr fgWnd = Natives.GetForegroundWindow();
            if (this.Visibility == System.Windows.Visibility.Visible)
            {
                if (ShellTrayHandle != fgWnd && existHandle != fgWnd)
                {
                    bBringToFront = true;
                }
                else
                {
                    bBringToFront = false;
                }
            }
        }

        void taskbarIconPicture_MouseLeave(object sender, EventArgs e)
        {
            SetPictureFile();
        }

        /// <summary>
        /// 以鼠标按下的状态显示任务栏图标
        /// </summary>
        void TaskbarIconPicture_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            taskbarIconPicture.Image?.Dispose();
            taskbarIconPicture.Image = System.Drawing.Image.FromFile(strPicturePathPress);
        }

        void TaskbarIconPicture_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {


            // Right click shows the menu, placed by taskbar side; e.Location is relative to the
            // picture box and is offset by the rebar's screen corner. For a bottom taskbar on
            // releases other than Windows 10, Y is the rebar top minus the menu height, so the
            // menu sits just above the taskbar.
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                CheckTaskBarPostion();
                // The show/hide item is hidden when the window is hidden or behind other windows.
                // It is shown, as a close item, only when the window is in front.
                if (Visibility == System.Windows.Visibility.Hidden || bBringToFront)
                {
                    mItemShowOrHide.Text = "显示智慧联想";
                    mItemShowOrHide.Visible = false;
                }
                else
                {
                    mItemShowOrHide.Text = "关闭窗口";
                    mItemShowOrHide.Visible = true;
                }

                if (taskbarpostion == TaskBarPosition.Botton)
                {
                    System.Drawing.Point p = new System.Drawing.Point();
                    p.X = e.Location.X + rRebarWindow32.Left;
                    if (ostype == OSTYPE.Windows_10)
                    {
                        p.Y = e.Location.Y + rRebarWindow32.Top - menu.Height;
                    }
                    else
                    {
                        p.Y = rRebarWindow32.Top - menu.Height;
                    }

                    menu.Show(p);

                }
                else if (taskbarpostion == TaskBarPosition.Top)
                {
                    System.Drawing.Point p = new System.Drawing.Point();

                    p.X = e.Location.X + rRebarWindow32.Left;
                    if (ostype == OSTYPE.Windows_10)
                    {
                        p.Y = e.Location.Y + rRebarWindow32.Top + 1;
                    }
                    else
                    {
                        p.Y = rRebarWindow32.Bottom;
                    }

                    menu.Show(p);
                }
                else if (taskbarpostion == TaskBarPosition.Left)
                {
                    System.Drawing.Point p = new System.Drawing.Point();

                    // On Windows 10 with a left taskbar, no menu is shown.
                    if (ostype != OSTYPE.Windows_10)
                    {
                        p.X = rRebarWindow32.Right;
                        p.Y = e.Location.Y + rRebarWindow32.Top;
                        menu.Show(p);
                    }
                }
                else if (taskbarpostion == TaskBarPosition.Right)
                {
                    System.Drawing.Point p = new System.Drawing.Point();
                    if (ostype == OSTYPE.Windows_10)
                    {
                        p.X = e.Location.X + rRebarWindow32.Left + taskbarIconPicture.Left - menu.Width;
                    }
                    else
                    {
                        p.X = rRebarWindow32.Left - menu.Width;
                    }

                    p.Y = e.Location.Y + rRebarWindow32.Top;
                    menu.Show(p);
                }

                avatarhelper.TrackEvent("任务栏", "S_T0000");
            }

            // Left click toggles: it shows and fits the window when hidden, brings it forward when
            // behind, and otherwise hides it and applies smart mute. Unlike the menu item, this
            // hide keeps the portal loaded and does not report time.
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                if (Visibility == System.Windows.Visibility.Hidden)
                {
                    Visibility = System.Windows.Visibility.Visible;
                    AdjustWindowPosition(false);
                    avatarhelper.TrackEvent("客户端", "S_C0004");
                }
                else
                {
                    if (bBringToFront)
                    {
                        AdjustWindowPosition(false);
                        this.Focus();
                        bBringToFront = false;
                    }
                    else
                    {
                        Visibility = System.Windows.Visibility.Hidden;
                        avatarhelper.TrackEvent("客户端", "S_T0005");

                        if (IsSmartMuteEnabled())
                        {
                            Natives.waveOutSetVolume(0, 0x00000000);
                        }
                    }
                    
                }

                SetPictureFile();
                avatarhelper.TrackEvent("任务栏", "S_T0001");


            }

            if (e.Button == System.Windows.Forms.MouseButtons.Middle)
            {
                // Middle click closes the app only when MiddleButtonExit is 1; otherwise it does
                // nothing.
                this.Dispatcher.Invoke(() =>
                {
                    RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Evritra\\SmartHome\\");
                    if (key != null)
                    {
                        if ((int)key.GetValue("MiddleButtonExit", 0) == 1)
                        {
                            Close();
                        }
                        key.Close();
                    }
                });
            }
        }

        private void MItemAbout_MouseLeave(object sender, EventArgs e)
        {
            mItemAbout.ForeColor = System.Drawing.Color.White;
        }

        private void MItemAbout_MouseEnter(object sender, EventArgs e)
        {
            mItemAbout.ForeColor = System.Drawing.Color.Black;
        }

        private void mItemAbout_Click(object sender, EventArgs e)
        {
            avatarhelper.TrackEvent("任务栏", "S_T0003");
            OpenAboutWin();
        }

        private void MItemSetting_Click(object sender, EventArgs e)
        {
            avatarhelper.TrackEvent("任务栏", "S_T0004");
            OpenSettingWin();
        }


        private void MItemSetting_MouseLeave(object sender, EventArgs e)
        {
            mItemSetting.ForeColor = System.Drawing.Color.White;
            if (ScaleFactor < 1.1)
            {
                mItemSetting.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_setting_w@100.png");
            }
            else if (ScaleFactor <= 1.26)
            {
                mItemSetting.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_setting_w@125.png");
            }
            else if (ScaleFactor <= 1.51)
            {
                mItemSetting.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_setting_w@150.png");
            }
            else if (ScaleFactor <= 1.76)
            {
                mItemSetting.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_setting_w@175.png");
            }
            else if (ScaleFactor <= 2.01)
            {
                mItemSetting.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_setting_w@200.png");
            }
            else if (ScaleFactor <= 2.26)
            {
                mItemSetting.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_setting_w@225.png");
            }
            else if (ScaleFactor <= 2.6)
            {
                mItemSetting.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_setting_w@250.png");
            }
            else
            {
                mItemSetting.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_setting_w@300.png");
            }                 
        }

        private void MItemSetting_MouseEnter(object sender, EventArgs e)
        {
            mItemSetting.ForeColor = System.Drawing.Color.Black;
            if (ScaleFactor < 1.1)
            {
                mItemSetting.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_setting_b@100.png");
            }
            else if (ScaleFactor <= 1.26)
            {
                mItemSetting.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_setting_b@125.png");
            }
            else if (ScaleFactor <= 1.51)
            {
                mItemSetting.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_setting_b@150.png");
            }
            else if (ScaleFactor <= 1.76)
            {
                mItemSetting.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_setting_b@175.png");
            }
            else if (ScaleFactor <= 2.01)
            {
                mItemSetting.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_setting_b@200.png");
            }
            else if (ScaleFactor <= 2.26)
            {
                mItemSetting.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_setting_b@225.png");
            }
            else if (ScaleFactor <= 2.6)
            {
                mItemSetting.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_setting_b@250.png");
            }
            else
            {
                mItemSetting.Image = new System.Drawing.Bitmap(".\\Resources\\icon_tsk_setting_b@300.png");
            }            
        }

        private void MItemSetting_MouseHover(object sender, EventArgs e)
        {
            mItemSetting.ForeColor = System.Drawing.Color.Black;
        }

        /// <summary>
        /// Set the original position values of left and top
        /// </summary>
        private void SetOriginalPositionValues()
        {
            // Captures where the task list sits inside the rebar. For a task list at screen x 100
            // in a rebar at x 48, the left difference is 52, and the icon is later placed at that
            // offset.
            CheckTaskBarPostion();
            OriginalLeftDifference = rMSTaskSwWClass.Left - rRebarWindow32.Left;
            OriginalTopDifference = rMSTaskSwWClass.Top - rRebarWindow32.Top;
            OriginalTaskbarPosition = taskbarpostion;
        }

        /// <summary>
        /// 刷新加速球图标
        /// </summary>
        private void RefreshIconOnTaskBar()
        {
            try
            {
                // Runs every 350 ms. Any exception in this method is swallowed without logging,
                // and the next tick simply tries again.
                CheckTaskBarPostion();

                // A move to another side makes the stored offsets wrong for the new layout, so
                // they are captured again.
                if (OriginalTaskbarPosition != taskbarpostion)
                {
                    SetOriginalPositionValues();
                }

                RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced");
                int iTaskbarMove = (int)key.GetValue("TaskbarSizeMove", 0);
                key.Close();

                // Only a change in TaskbarSizeMove leads to the toolbar check below.
                if (iTaskbarMove != LastTaskbarSizeMove)
                {
                    LastTaskbarSizeMove = iTaskbarMove;

                    IntPtr toolbarHandle = IntPtr.Zero;
                    IntPtr addressHandle = IntPtr.Zero;
                    IntPtr batteryGaugeHandle = IntPtr.Zero;
                    IntPtr bluetoothHandle = IntPtr.Zero;
                    IntPtr ciceroHandle = IntPtr.Zero;
                    bool bFlag = false;

                    // If any of these toolbar or band windows is found in the rebar, the offsets
                    // are captured again. The lookups stop at the first window found.
                    toolbarHandle = Natives.FindWindowEx(ReBarWindow32Handle, toolbarHandle, "ToolbarWindow32", null);
                    if (toolbarHandle != IntPtr.Zero)
                    {
                        bFlag = true;
                    }
                    else
                    {
                        addressHandle = Natives.FindWindowEx(ReBarWindow32Handle, addressHandle, "Address Band Root", null);
                        if (addressHandle != IntPtr.Zero)
                        {
                            bFlag = true;
                        }
                        else
                        {
                            batteryGaugeHandle = Natives.FindWindowEx(ReBarWindow32Handle, batteryGaugeHandle, "Evritra Settings Battery Gauge", null);
                            if (batteryGaugeHandle != IntPtr.Zero)
                            {
                                bFlag = true;
                            }
                            else
                            {
                                bluetoothHandle = Natives.FindWindowEx(ReBarWindow32Handle, bluetoothHandle, "MgrDeskBandClass", null);
                                if (bluetoothHandle != IntPtr.Zero)
                                {
                                    bFlag = true;
                                }
                                else
                                {
                                    ciceroHandle = Natives.FindWindowEx(ReBarWindow32Handle, ciceroHandle, "CiceroUIWndFrame", null);
                                    if (ciceroHandle != IntPtr.Zero)
                                    {
                                        bFlag = true;
                                    }
                                    else
                                    {
                                        bFlag = false;
                                    }
                                }
                            }
                        }
                    }

                    if (bFlag)
                    {
                        SetOriginalPositionValues();
                    }
                }

                // On vertical taskbars the icon goes above the task list; on horizontal ones, to
                // its left. Placement is redone only when the task list's offset differs from the
                // one left by the last placement.
                if (taskbarpostion == TaskBarPosition.Right || taskbarpostion == TaskBarPosition.Left)
                {
                    if (TaskbarTopPosition != (rMSTaskSwWClass.Top - rRebarWindow32.Top))
                    {

                        if (ostype == OSTYPE.Windows_7)
                        {
                            // On Windows 7 the height is the Start button height divided by 1.4,
                            // so 42 gives 30, and the width is 1.2 times that, 36. Elsewhere the
                            // full Start height is used.
                            taskbarIconPicture.Height = Convert.ToInt32((Convert.ToDouble(rStart.Bottom) - rStart.Top) / 1.4);
                            taskbarIconPicture.Width = Convert.ToInt32(taskbarIconPicture.Height * 1.2);
                        }
                        else
                        {
                            taskbarIconPicture.Height = rStart.Bottom - rStart.Top;
                            taskbarIconPicture.Width = Convert.ToInt32(taskbarIconPicture.Height * 1.2);
                        }

                        // The picture box becomes a child of the rebar, so the positions below are
                        // relative to the rebar. The task list is then moved down by the icon
                        // height and shortened by the same amount.
                        Natives.SetParent(taskbarIconPicture.Handle, ReBarWindow32Handle);
                        Natives.SetWindowPos(taskbarIconPicture.Handle, MSTaskSwWClassHandle, (rMSTaskSwWClass.Right - rMSTaskSwWClass.Left - taskbarIconPicture.Width) / 2, OriginalTopDifference, taskbarIconPicture.Width, taskbarIconPicture.Height, 1);
                        Natives.MoveWindow(MSTaskSwWClassHandle, 0, taskbarIconPicture.Height + OriginalTopDifference, rRebarWindow32.Right - rRebarWindow32.Left, rMSTaskSwWClass.Bottom - rMSTaskSwWClass.Top - taskbarIconPicture.Height, 1);
                        // Records the task list's new offset, so later ticks leave it alone unless
                        // something moves it back.
                        TaskbarTopPosition = OriginalTopDifference + taskbarIconPicture.Height;
                    }
                }
                else
                {
                    if (TaskbarLeftPosition != (rMSTaskSwWClass.Left - rRebarWindow32.Left))
                    {
                        if (ostype == OSTYPE.Windows_7)
                        {
                            if (rMSTaskSwWClass.Bottom - rMSTaskSwWClass.Top > rStart.Bottom - rStart.Top)
                            {

                                // On Windows 7 with a task list taller than the Start button, the
                                // width is the Start width minus 6, divided by 1.2; otherwise the
                                // height is the task list height minus 4. On other releases the
                                // width is the Start width minus 6 and the height is the width
                                // divided by 1.2, so a 48-wide Start button gives a 42 by 35 icon.
                                taskbarIconPicture.Width = Convert.ToInt32((Convert.ToDouble(rStart.Right) - rStart.Left - 6) / 1.2);
                                taskbarIconPicture.Height = Convert.ToInt32(taskbarIconPicture.Width / 1.2);
                            }
                            else
                            {
                                taskbarIconPicture.Height = rMSTaskSwWClass.Bottom - rMSTaskSwWClass.Top - 4;
                                taskbarIconPicture.Width = Convert.ToInt32(taskbarIconPicture.Height * 1.2);
                            }
                        }
                        else
                        {
                            taskbarIconPicture.Width = rStart.Right - rStart.Left - 6;
                            taskbarIconPicture.Height = Convert.ToInt32(taskbarIconPicture.Width / 1.2);
                        }

                        Natives.SetParent(taskbarIconPicture.Handle, ReBarWindow32Handle);
                        // The icon sits at the stored left offset, centred vertically in the task
                        // list. The task list is pushed right by the icon width and narrowed by
                        // the same amount.
                        Natives.SetWindowPos(taskbarIconPicture.Handle, MSTaskSwWClassHandle, OriginalLeftDifference, (rMSTaskSwWClass.Bottom - rMSTaskSwWClass.Top - taskbarIconPicture.Height) / 2, taskbarIconPicture.Width, taskbarIconPicture.Height, 1);
                        Natives.MoveWindow(MSTaskSwWClassHandle, taskbarIconPicture.Width + OriginalLeftDifference, 0, rMSTaskSwWClass.Right - rMSTaskSwWClass.Left - taskbarIconPicture.Width, rRebarWindow32.Bottom - rRebarWindow32.Top, 1);
                        TaskbarLeftPosition = OriginalLeftDifference + taskbarIconPicture.Width;
                    }
                }

            }
            catch (Exception)
            {
            }
        }

        public void RemoveTaskbarIcon()
        {
            // Stops the refresh timer first, so it cannot move the task list again. Then the task
            // list gets back its captured offset plus the icon's width or height. For a bottom
            // taskbar with the task list at offset 94, 1700 wide, and a 42-wide icon, the task
            // list returns to offset 52 at 1742 wide.
            if (RefreshIconOnTaskbarTimer != null)
            {
                RefreshIconOnTaskbarTimer.Stop();
            }

            Natives.GetWindowRect(MSTaskSwWClassHandle, out rMSTaskSwWClass);
            Natives.GetWindowRect(ReBarWindow32Handle, out rRebarWindow32);

            if (taskbarpostion == TaskBarPosition.Botton || taskbarpostion == TaskBarPosition.Top)
            {
                Natives.MoveWindow(MSTaskSwWClassHandle, OriginalLeftDifference, 0, rMSTaskSwWClass.Right - rMSTaskSwWClass.Left + taskbarIconPicture.Width, rMSTaskSwWClass.Bottom - rMSTaskSwWClass.Top, 1);
            }
            else
            {
                Natives.MoveWindow(MSTaskSwWClassHandle, 0, OriginalTopDifference, rMSTaskSwWClass.Right - rMSTaskSwWClass.Left, rMSTaskSwWClass.Bottom - rMSTaskSwWClass.Top + taskbarIconPicture.Height, 1);
            }
        }

        private void btnExite_Click(object sender, RoutedEventArgs e)
        {
            // With the icon pinned, the window only hides and loads the empty page; otherwise the
            // app closes.
            if (IfPinTaskbarIcon())
            {
                Visibility = System.Windows.Visibility.Hidden;
                AdjustWindowPosition(true);
            }
            else
            {
                Close();
            }
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            try
            {
                // Waits 150 ms, then applies smart mute unless a window with the fixed caption
                // searched for here exists.
                Thread.Sleep(150);
                IntPtr flashPlayer = Natives.FindWindowByCaption(IntPtr.Zero, " - Adobe Flash Player");
                if (flashPlayer == IntPtr.Zero)
                {
                    if (IsSmartMuteEnabled())
                    {
                        Natives.waveOutSetVolume(0, 0x00000000);
                    }
                }

                // Stops the 3-second info timer while the window is inactive.
                if (upLocalInfoTimer != null)
                {
                    upLocalInfoTimer.Stop();
                }
                if (bActiveTimeStarted)
                {
                    // Only a window wider than 3 counts. The active span is closed and the page is
                    // notified.
                    if (this.Width > 3)
                    {
                        StopActiveTime();
                        SetPictureFile();

                        if (bTimeReportScriptReady)
                        {
                            LogHelper.Info("程序失去焦点，通知页面。");
                            wbrViewContent.InvokeScript("smart_home_deactive");
                        }
                    }
                }
            }
            catch (Exception err)
            {
                LogHelper.Info(err.Message);
            }
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            try
            {
                // Restores volume on every activation. For a window wider than 3 it then starts
                // active time, the info timer and the page's active notice. StartActiveTime does
                // nothing unless live time is running.
                Natives.waveOutSetVolume(0, 0xffffffff);
                if (this.Width > 3)
                {
                    StartActiveTime();
                    upLocalInfoTimer.Start();
                    SetPictureFile();

                    if (bTimeReportScriptReady)
                    {
                        LogHelper.Info("程序获得焦点，通知页面。");
                        wbrViewContent.InvokeScript("smart_home_active");
                    }
                }
            }
            catch (Exception err)
            {
                LogHelper.Info(err.Message);
            }
        }

        public bool IsSmartMuteEnabled()
        {
            // True only when the key exists and SmartMute is 1; any error counts as off.
            bool flag = false;

            try
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Evritra\\SmartHome\\");
                if (key != null)
                {
                    if ((int)key.GetValue("SmartMute", 0) == 1)
                    {
                        flag = true;
                    }
                    key.Close();
                }
            }
            catch (Exception) { }
            return flag;
        }

        public void ReportClientActiveAndLiveTime()
        {
            // Both totals are sent and reset before the page is notified. While the empty page is
            // showing, the page call is skipped and only logged.
            ReportClientActiveTime();
            ReportClientLiveTime();
            try
            {
                if (bTimeReportScriptReady)
                {
                    LogHelper.Info("程序关闭时，通知页面。");
                    wbrViewContent.InvokeScript("smart_home_exit");
                }
                else
                {
                    LogHelper.Info("程序已经加载空页面，网页自动处理时间。");
                }
            }
            catch (Exception e)
            {
                LogHelper.Info(e.ToString());
            }
        }

        public void ReportClientActiveTime()
        {
            LogHelper.Info("上报活跃时间。");
            // A running span is closed first, so it is included in the total. A zero total prints
            // as "0" and is not sent; any other total is sent in milliseconds and then reset.
            if (bActiveTimeStarted)
            {
                StopActiveTime();
            }
            if (ActiveTimeSummary.TotalMilliseconds.ToString() != "0")
            {
                List<MyTuple> list = new List<MyTuple>();
                list.Add(new MyTuple { Item1 = "pctype", Item2 = MachType });
                list.Add(new MyTuple { Item1 = "lenovoid", Item2 = Instance.EvritraId });
                list.Add(new MyTuple { Item1 = "ts", Item2 = ActiveTimeSummary.TotalMilliseconds.ToString() });
                avatarhelper.TrackEvent("客户端", "S_C0015", list);
                LogHelper.Info("客户端总体活跃时间：" + ActiveTimeSummary.TotalMilliseconds.ToString() + "毫秒");
                ActiveTimeSummary = new TimeSpan();
            }
            else
            {
                LogHelper.Info("总体活跃时间为零，无需上报。");
            }
        }

        public void ReportClientLiveTime()
        {
            LogHelper.Info("上报存活时间。");
            // Live time is stopped here and restarted only by the next portal load or cached show.
            // Until then it stays off, and active time cannot start either.
            if (bLiveTimeStarted)
            {
                StopLiveTime();
            }
            if (LiveTimeSummary.TotalMilliseconds.ToString() != "0")
            {
                List<MyTuple> list = new List<MyTuple>();
                list.Add(new MyTuple { Item1 = "pctype", Item2 = MachType });
                list.Add(new MyTuple { Item1 = "lenovoid", Item2 = Instance.EvritraId });
                list.Add(new MyTuple { Item1 = "ts", Item2 = LiveTimeSummary.TotalMilliseconds.ToString() });
                avatarhelper.TrackEvent("客户端", "S_C0016", list);
                LogHelper.Info("客户端总体存活时间：" + LiveTimeSummary.TotalMilliseconds.ToString() + "毫秒");
                LiveTimeSummary = new TimeSpan();
            }
            else
            {
                LogHelper.Info("总体存活时间为零，无需上报。");
            }
        }

        public void StopActiveTime()
        {
            // Adds the finished span to the total; spans of 10 s and then 5 s give a total of
            // 15000 ms.
            bActiveTimeStarted = false;
            ActiveTimeSummary = DateTime.Now - ActiveTime + ActiveTimeSummary;
            LogHelper.Info("停止活跃计时, 当前累计活跃时间：" + ActiveTimeSummary.TotalMilliseconds.ToString());
        }

        public void StopLiveTime()
        {
            // Replaces the total with the current span instead of adding to it; a 60-second span
            // sets it to 60000 ms whatever it held before.
            bLiveTimeStarted = false;
            LiveTimeSummary = DateTime.Now - LiveTime;
        }

        public void StartActiveTime()
        {
            // Starts only while live time runs; otherwise this activation is not counted.
            if (bLiveTimeStarted)
            {
                bActiveTimeStarted = true;
                ActiveTime = DateTime.Now;
                LogHelper.Info("开始活跃计时, 当前累计活跃时间：" + ActiveTimeSummary.TotalMilliseconds.ToString());
            }
        }

        public void StartLiveTime()
        {
            // A call while a span is already running moves that span's start to now.
            bLiveTimeStarted = true;
            LiveTime = DateTime.Now;
            LogHelper.Info("开始存活计时, 当前累计存活时间：" + LiveTimeSummary.TotalMilliseconds.ToString());
        }
    }
}
