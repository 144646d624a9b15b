// Stand-in for the usage-event service's client, which can't be had here: each event is written
// to the log with its values instead of being sent.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartHome
{
    public class AvatarHelper
    {
        public void Initiailize(IntPtr hwnd)
        {
        }

        public void TrackEvent(string category, string id)
        {
            TrackEvent(category, id, new List<MyTuple>());
        }

        public void TrackEvent(string category, string id, List<MyTuple> values)
        {
            LogHelper.Info("usage event " + category + " " + id + string.Concat(values.Select(v => " " + v.Item1 + "=" + v.Item2)));
        }

        public void CloseAvatar()
        {
        }
    }
}
