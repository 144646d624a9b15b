/*
 * Starts a single-instance WPF app and provides helpers for JSON messages and machine details. At
 * startup App creates a named mutex in the Global namespace, so it is visible across sessions. A
 * later launch finds the first instance's window by its title, forwards its command-line arguments
 * through WM_COPYDATA and exits. The first launch hands its arguments to MainWindow instead. JSON
 * builds JavaScriptSerializer instances with KeepFieldsConverter, and SystemInfo reads network and
 * WMI values, logging failures and returning empty results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Text;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Web.Script.Serialization;
using System.Management;
using System.Net.NetworkInformation;



namespace SmartHome
{
    /// <summary>
    /// Mybody is not in KeepFieldsConverter.SupportedTypes, so JSON maps it by default property
    /// mapping and keeps no extra keys for it.
    /// </summary>
    [Serializable]
    class Mybody
    {
        public string targeturl { get; set; }
        public int installcheck { get; set; }
        public int launchoutside { get; set; }
        public int privilegeid { get; set; }
        public string privilegename { get; set; }
        public string tabtitle { get; set; }
        public string title { get; set; }
        public string bigpic { get; set; }
        public string cmdline { get; set; }
    }

    public static class JSON
    {
        public static T ConvertFromJson<T>(string json)
        {
            return Serializer().Deserialize<T>(json);
        }

        public static string ConvertToJson(object obj)
        {
            return Serializer().Serialize(obj);
        }

        /// <summary>
        /// Each call builds a new serializer with the converter registered, so no serializer state
        /// is shared between calls.
        /// </summary>
        static JavaScriptSerializer Serializer()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.RegisterConverters(new JavaScriptConverter[] { new KeepFieldsConverter() });
            return serializer;
        }
    }

    /// <summary>
    /// Reads and writes the messages through their properties, and carries the fields that no
    /// property names along unchanged, so a message written back loses none of them.
    /// </summary>
    class KeepFieldsConverter : JavaScriptConverter
    {
        public override IEnumerable<Type> SupportedTypes
        {
            get { return new[] { typeof(DeviceStatusInfo), typeof(Device), typeof(Body), typeof(Attributes), typeof(UserCenterMsgInfo) }; }
        }

        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            // The cast requires every supported type to derive from JsonMessage, and
            // Activator.CreateInstance requires a parameterless constructor. Properties absent
            // from the JSON keep their constructor values.
            JsonMessage message = (JsonMessage)Activator.CreateInstance(type);
            foreach (PropertyInfo property in type.GetProperties())
            {
                object value;
                if (dictionary.TryGetValue(property.Name, out value))
                {
                    property.SetValue(message, serializer.ConvertToType(value, property.PropertyType), null);
                }
            }
            // fields holds the whole parsed dictionary, including keys already copied into
            // properties.
            message.fields = dictionary;
            return message;
        }

        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            // Keys kept from the parsed JSON are copied first, and property values then overwrite
            // same-named keys. For example, {"a":1,"extra":2} read into a type with property a,
            // with a then set to 5, writes {"a":5,"extra":2}. A null fields makes the copy
            // constructor throw ArgumentNullException.
            Dictionary<string, object> result = new Dictionary<string, object>(((JsonMessage)obj).fields);
            foreach (PropertyInfo property in obj.GetType().GetProperties())
            {
                result[property.Name] = property.GetValue(obj, null);
            }
            return result;
        }
    }

    /// <summary>
    /// Values of this machine that go into the portal's URLs; each is empty, or false, where it
    /// can't be read.
    /// </summary>
    public static class SystemInfo
    {
        public static bool IsConnected()
        {
            // This is true when any interface other than loopback or tunnel is up; it does not
            // test whether a remote host can be reached.
            return NetworkInterface.GetIsNetworkAvailable();
        }

        public static string GetMachineType()
        {
            return QueryWmi("root\\cimv2", "Win32_ComputerSystem", "Model");
        }

        public static string GetSerialNo()
        {
            return QueryWmi("root\\cimv2", "Win32_BIOS", "SerialNumber");
        }

        /// <summary>
        /// The MAC address of the first adapter that is up and not loopback, e.g. "00163E0A1B2C".
        /// </summary>
        public static string GetMac()
        {
            try
            {
                // The first match in the order that GetAllNetworkInterfaces returns is used.
                NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
                if (adapter != null)
                {
                    return adapter.GetPhysicalAddress().ToString();
                }
            }
            catch (Exception e)
            {
                LogHelper.Info(e.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// The first non-empty value of a property of a WMI class, or "" when none can be read.
        /// </summary>
        internal static string QueryWmi(string scope, string className, string property)
        {
            try
            {
                // The WQL text is built by concatenation, so scope, class and property must be
                // valid WQL identifiers.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, "SELECT " + property + " FROM " + className))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        if (obj[property] != null)
                        {
                            // A value of only whitespace trims to "" and still ends the search.
                            return obj[property].ToString().Trim();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogHelper.Info(e.Message);
            }
            return string.Empty;
        }
    }

    public class App : Application
    {        
        [STAThread]
        public static void Main()
        {
            // WPF requires the STA thread that the attribute on Main provides.
            new App().Run();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
			Application.Current.DispatcherUnhandledException += App_OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // The window is constructed before the mutex check, so a second launch also creates
            // one before exiting.
            MainWindow mainWindow = new MainWindow();

            bool runasadmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            // Granting Everyone full control lets processes under other accounts or elevation open
            // the existing mutex rather than fail.
            MutexAccessRule mtx = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
            MutexSecurity security = new MutexSecurity();
            security.AddAccessRule(mtx);
            _mutexGloble = new Mutex(false, _startMutexNameGloble, out _bGlobleWasCreated, security);
            if (!_bGlobleWasCreated)
            {
                // If no window has this exact caption, for example one owned in another session,
                // the arguments are dropped and the process still exits.
                IntPtr hsw = Natives.FindWindowByCaption(IntPtr.Zero, titleMain);
                if (hsw != IntPtr.Zero)
                {
                    StringBuilder sb = new StringBuilder();
                    Natives.CopyDataStruct cp;
                    foreach (string arg in e.Args) { sb.Append(arg); sb.Append(" "); }
                    cp.dwData = IntPtr.Zero;
                    cp.lpData = sb.ToString();
                    // Arguments are joined with a trailing space: {"-x","y"} gives "-x y ". In
                    // ANSI that is 5 bytes, plus 1 for the terminator, so cbData is 6.
                    cp.cbData = Encoding.Default.GetBytes(sb.ToString()).Length + 1;
                    // SendMessage blocks until the running instance's window has processed the
                    // message.
                    Natives.SendMessage(hsw, Natives.WM_COPYDATA, IntPtr.Zero, ref cp);
                }
                Environment.Exit(0);
            }
            else
            {
                if (e.Args.Length != 0)
                {
                    foreach (string arg in e.Args)
                    {
                        // Args is filled before InitialWindow is called.
                        mainWindow.Args.Add(arg);
                    }
                }
                mainWindow.Left = 0;
                mainWindow.Top = 0;
                mainWindow.Width = 1;
                mainWindow.Height = 1;
                mainWindow.InitialWindow();
            }
        }

        //WPF的异常捕获
        private static void App_OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                LogHelper.Info(e.Exception + "UI线程全局异常");
                // Marking the exception handled keeps the app running. The app exits only when
                // logging itself throws.
                e.Handled = true;
            }
            catch (Exception exception)
            {
                LogHelper.Info(exception + "不可恢复的UI线程全局异常");
                Environment.Exit(0);
            }
        }

        //非主线程异常捕获
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // This event cannot prevent the process from terminating; it only logs. Exception
                // objects that are not Exception instances are ignored.
                Exception err = e.ExceptionObject as Exception;
                if (err != null)
                {
                    LogHelper.Info(err + "非UI线程全局异常");
                }
            }
            catch (Exception exception)
            {
                LogHelper.Info(exception + "不可恢复的非UI线程全局异常");
                Environment.Exit(0);
            }
        }

        #region "预加载"
        /// <summary>
        /// The static reference keeps the mutex alive for the whole process lifetime.
        /// </summary>
        private static Mutex _mutexGloble = null;
        /// <summary>
        /// Set by the Mutex constructor's out parameter; it is false when another process already
        /// owns the named mutex.
        /// </summary>
        private static bool _bGlobleWasCreated = false;
        private const string _startMutexNameGloble = "Global\\Evritra Smart Home";
        /// <summary>
        /// This must equal the running instance's main window caption for FindWindowByCaption to
        /// locate it.
        /// </summary>
        private static string titleMain = "星空智能家庭";
        #endregion
    }
}
