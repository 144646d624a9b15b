using System.Collections.Generic;
using System.Net;

namespace SmartHome
{
    /// <summary>
    /// A message that JSON reads and writes with the fields that none of its properties name.
    /// </summary>
    public abstract class JsonMessage
    {
        internal IDictionary<string, object> fields = new Dictionary<string, object>();
    }

    /// <summary>
    /// A device message from the socket, as the page's setDeviceStatus takes it.
    /// </summary>
    public class DeviceStatusInfo : JsonMessage
    {
        public Device device { get; set; }
        public Body body { get; set; }
        public int messageType { get; set; }
    }

    public class Device : JsonMessage
    {
        public string deviceId { get; set; }
        public string deviceType { get; set; }
        public bool status { get; set; }
    }

    public class Body : JsonMessage
    {
        public List<Attributes> attributes { get; set; }
    }

    public class Attributes : JsonMessage
    {
        public string attribute_id { get; set; }
    }

    /// <summary>
    /// The service's reply with the current state of the user's speakers.
    /// </summary>
    public class UsingDevice
    {
        public List<Dices> devices { get; set; }
    }

    public class Dices
    {
        public string device_id { get; set; }
        public List<Attributes> attributes { get; set; }
    }

    /// <summary>
    /// One line of the user-centre message file.
    /// </summary>
    public class UserCenterMsgInfo : JsonMessage
    {
        public long msgid { get; set; }
        public int read { get; set; }
        public string msgexpire { get; set; }
    }

    public class UserCenterMsgList
    {
        public List<UserCenterMsgInfo> UserMsgList { get; set; }
    }

    /// <summary>
    /// Local machine figures sent to the page's setLocalMachineInfo.
    /// </summary>
    public class LocalInfo
    {
        public int cpuOcupy { get; set; }
        public int memoryRation { get; set; }
        public long upSpeed { get; set; }
        public long downSpeed { get; set; }
        public int cpuTher { get; set; }
        public bool netState { get; set; }
        public string warrStart { get; set; }
        public string warrEnd { get; set; }
    }

    public class HttpResult
    {
        public string ResponseContent { get; set; }
        public HttpStatusCode Statu { get; set; }
    }

    public class MyTuple
    {
        public string Item1 { get; set; }
        public string Item2 { get; set; }
    }
}
