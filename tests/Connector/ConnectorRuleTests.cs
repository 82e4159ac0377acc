/*
 * Checks connector rules that run without a manager link. TapiSocket turns tapiaction XML into a
 * TapiCom and back, and frames bytes behind a two-byte length. The UCCX numbers read from the
 * registry match single numbers and inclusive ranges exactly. The NewInitTime registry value
 * decides whether and when the restart timer is armed. These tests write the same registry key as
 * ConnectorTests, which is why they share the "Connector registry" collection and are never run in
 * parallel with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using CRMTapiConnectorService;
using Microsoft.Win32;
using Torvarix;
using Xunit;

namespace CRMTapiInterface.Tests.Connector
{
    [Collection("Connector registry")]
    public class ConnectorRuleTests
    {
        [Fact]
        public void FramesAreParsedAndWrittenAsTheManagerDoes()
        {
            var socket = new TapiSocket(new object(), "127.0.0.1", 4502, "8.1.0.0", "host");
            // The upper-case action name maps to Connectortestack, and connectorRemoteEndPoint
            // fills SocketRemoteEndPoint. A missing callIdentity reads as an empty string, not
            // null.
            TapiSocket.TapiCom msg = socket.Init(XElement.Parse(
                "<tapiaction name=\"CONNECTORTESTACK\"><line>L</line><connectorRemoteEndPoint>1.2.3.4:5</connectorRemoteEndPoint></tapiaction>"));
            Assert.Equal(TapiSocket.MsgType.Connectortestack, msg.Type);
            Assert.Equal("1.2.3.4:5", msg.SocketRemoteEndPoint);
            Assert.Equal("", msg.CallIdentity);
            // An action name with no matching MsgType gives Unknown rather than throwing.
            Assert.Equal(TapiSocket.MsgType.Unknown, socket.Init(XElement.Parse("<tapiaction name=\"tapilineerror\"/>")).Type);

            // GetBytes2 puts the length in front, high byte first: 300 is 0x012C, giving the bytes
            // 0x01 and 0x2C. MakeIntFromByte2 reads them back as 300.
            byte[] frame = TapiSocket.GetBytes2(new byte[300]);
            Assert.Equal(new byte[] { 0x01, 0x2C }, frame.Take(2));
            Assert.Equal(300, TapiSocket.MakeIntFromByte2(frame));

            string text;
            // GetBytes returns the message as XML text through the out parameter, and Init on that
            // text brings back the same end point.
            socket.GetBytes(new TapiSocket.TapiCom { Type = TapiSocket.MsgType.Connectortest, SocketRemoteEndPoint = "1.2.3.4:5" }, out text);
            Assert.Equal("1.2.3.4:5", socket.Init(XElement.Parse(text)).SocketRemoteEndPoint);
        }

        [Fact]
        public void UccxNumbersMatchSingleNumbersAndRanges()
        {
            Connector.WriteSettings(4502);
            var sdk = new TapiSdk(new object());
            // The four lists start empty, so every entry in them comes from the registry read.
            sdk.ConfigObj = new Config(new object(), sdk)
            {
                Numbers_UCCX = new List<int>(),
                Numbers_International_UCCX = new List<string>(),
                Number_Range_UCCX = new List<Config.NumberRange>(),
                Number_International_Range_UCCX = new List<Config.NumberRange>()
            };
            // NumberUCCX "+4930900,7000-7999,100,+4930100-+4930199"; read only when the password decrypts.
            sdk.ConfigObj.ReadUCCXRegistry();
            // The decrypted password shows that the registry values were read at all.
            Assert.Equal("uccxsecret", sdk.ConfigObj.PASSWORD_UCCX);
            // These cover a single number, both ends of the inclusive 7000-7999 range, an
            // international single number and a number inside the "+" range.
            foreach (string number in new[] { "100", "7000", "7999", "+4930900", "+4930150" })
                Assert.True(sdk.IsUccxNumber(number), number);
            // An empty string, neighbours just outside the single number and the range,
            // international numbers without their "+", a longer number with a matching prefix, and
            // a number with a trailing letter are all rejected. This shows that matching is exact,
            // not by prefix.
            foreach (string number in new[] { "", "101", "8000", "4930900", "+49309001", "4930150", "+4930200", "100a" })
                Assert.False(sdk.IsUccxNumber(number), number);
        }

        /// <summary>
        /// NewInitTime must read back as "H:MM"; the re-initialisation is then armed for the next such time,
        /// today only when it is later than the current minute.
        /// </summary>
        [Fact]
        public void NewInitTimeArmsTheRestartOnlyForAValidTime()
        {
            DateTime now = DateTime.Now;
            // Writes the value to the registry, builds a new service and calls the private
            // InitNewInitTimer through reflection, then reads the private _newInitTimer field. A
            // null timer means nothing was armed. Otherwise the interval is turned from
            // milliseconds into minutes, and the timer is disposed so that it never fires.
            Func<string, double?> interval = value =>
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Connector.Key))
                    key.SetValue("NewInitTime", value);
                var service = new CRMTapiConnector();
                typeof(CRMTapiConnector).GetMethod("InitNewInitTimer", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, null);
                var timer = (System.Timers.Timer)typeof(CRMTapiConnector).GetField("_newInitTimer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service);
                if (timer == null)
                    return null;
                double minutes = timer.Interval / 60000;
                timer.Dispose();
                return minutes;
            };
            Assert.InRange(interval("4:00").Value, 0, 24 * 60);
            // Three minutes ahead still falls today. Seconds already gone in the current minute
            // can make the interval shorter than 3 minutes, but not shorter than 1.
            Assert.InRange(interval(now.AddMinutes(3).ToString("H:mm")).Value, 1, 3);
            // The current minute is not later than now, so the restart moves to tomorrow, between
            // 23 and 24 hours away.
            Assert.InRange(interval(now.ToString("H:mm")).Value, 23 * 60, 24 * 60);
            // A leading zero on the hour, a single-digit minute, an hour of 25 and plain text are
            // all refused, so no timer is armed for any of them.
            foreach (string value in new[] { "04:00", "4:5", "25:00", "x" })
                Assert.Null(interval(value));
        }
    }
}
