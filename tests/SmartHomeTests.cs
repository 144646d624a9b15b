/*
 * xUnit checks of JSON message round-tripping, of log appending across Dispose, and of settings
 * persisted to the registry. The JSON tests show that fields with no matching property, such as
 * name, time, value and title, survive a read and write in their original order. The log and
 * settings tests use the real log file and the current user's registry key, so they share state
 * with the running program.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using SmartHome;
using SmartHome.ViewModel;
using Xunit;

namespace SmartHome.Tests
{
    public class SmartHomeTests
    {
        [Fact]
        public void DeviceMessagesParseIntoTheFieldsTheWindowUsesAndWriteBack()
        {
            // A speaker status from the socket, as SendDeviceMsg reads it.
            DeviceStatusInfo device = JSON.ConvertFromJson<DeviceStatusInfo>(
                "{\"device\":{\"deviceId\":\"A\",\"deviceType\":\"200001\",\"status\":true,\"name\":\"Kitchen\"},\"body\":{\"attributes\":[{\"attribute_id\":\"0x00040000\"}]},\"messageType\":3,\"time\":1765650000}");
            Assert.Equal(3, device.messageType);
            Assert.Equal("200001", device.device.deviceType);
            Assert.Equal("0x00040000", device.body.attributes[0].attribute_id);

            // The service's reply that GetDivceInfo merges into it.
            UsingDevice reply = JSON.ConvertFromJson<UsingDevice>(
                "{\"devices\":[{\"device_id\":\"B\",\"attributes\":[{\"attribute_id\":\"0x0004000c\",\"value\":\"play\"}]},{\"device_id\":\"A\",\"attributes\":[]}]}");
            // The device order follows the reply as received and is not sorted by id.
            Assert.Equal(new[] { "B", "A" }, reply.devices.ConvertAll(d => d.device_id));
            Assert.Equal("0x0004000c", reply.devices[0].attributes[0].attribute_id);
            Assert.Empty(reply.devices[1].attributes);

            // Swapping in B's attribute list carries its unmatched value field into A's message,
            // while the rest of A stays as it was read.
            device.body.attributes = reply.devices[0].attributes;
            Assert.Equal(
                "{\"device\":{\"deviceId\":\"A\",\"deviceType\":\"200001\",\"status\":true,\"name\":\"Kitchen\"},\"body\":{\"attributes\":[{\"attribute_id\":\"0x0004000c\",\"value\":\"play\"}]},\"messageType\":3,\"time\":1765650000}",
                JSON.ConvertToJson(device));
        }

        [Fact]
        public void UserCenterMessagesParseAndWriteBackAsTheFileAndPageTakeThem()
        {
            // A line of the message file, marked read as ChangeTxtFile does.
            UserCenterMsgInfo msg = JSON.ConvertFromJson<UserCenterMsgInfo>("{\"msgid\":12,\"read\":0,\"msgexpire\":\"2026-12-31\",\"title\":\"Hi\"}");
            Assert.Equal(12, msg.msgid);
            msg.read = 1;
            // The key order matches the input, and only read changes from 0 to 1.
            Assert.Equal("{\"msgid\":12,\"read\":1,\"msgexpire\":\"2026-12-31\",\"title\":\"Hi\"}", JSON.ConvertToJson(msg));

            // The list GetAllNoExpiredMsg pushes to the page.
            UserCenterMsgList list = new UserCenterMsgList();
            list.UserMsgList = new List<UserCenterMsgInfo> { msg };
            Assert.Equal("{\"UserMsgList\":[{\"msgid\":12,\"read\":1,\"msgexpire\":\"2026-12-31\",\"title\":\"Hi\"}]}", JSON.ConvertToJson(list));
        }

        [Fact]
        public void LogHelperAppendsLinesAndKeepsWorkingAfterDispose()
        {
            // Unique strings keep lines from earlier runs in the appended file from satisfying the
            // asserts.
            string first = "first " + Guid.NewGuid();
            string second = "second " + Guid.NewGuid();
            LogHelper.Info(first);
            // Disposing between the writes checks that Info reopens the writer in append mode.
            LogHelper.Dispose();
            LogHelper.Info(second);
            // Closes the file before it is read back.
            LogHelper.Dispose();

            string log = File.ReadAllText(LogHelper.LogFilePath);
            Assert.Contains(first, log);
            Assert.Contains(second, log);
        }

        [Fact]
        public void SettingChangesAreSavedUnderTheNamesOpenSettingWinReads()
        {
            SettingWindowVM vm = new SettingWindowVM();
            var checks = new Dictionary<string, Action<bool>>
            {
                { "ShowHomepageOnBoot", v => vm.PowerOnCheck = v },
                { "PinTaskbarIcon", v => vm.DrawIconCheck = v },
                { "SmartMute", v => vm.SmartMuteCheck = v },
                { "EnableDefaultVolume", v => vm.EnableDefaultVolumeCheck = v }
            };
            foreach (var check in checks)
            {
                // Writing true and then false checks that each write replaces the last value and
                // that false is stored as 0.
                foreach (bool value in new[] { true, false })
                {
                    check.Value(value);
                    RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Evritra\\SmartHome\\");
                    // The default of -1 makes a missing value fail instead of passing as 0.
                    Assert.Equal(value ? 1 : 0, (int)key.GetValue(check.Key, -1));
                    key.Close();
                }
            }
        }
    }
}
