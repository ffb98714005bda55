/*
 * Checks the command-line parser of MainForm through reflection, and runs a local licence server
 * program to see it refuse an activation over HTTP. FreePort is also used by CommonTests to pick
 * free listener ports.
 */
using ObdeNix.Common.Base;
using ObdeNix.Common.Controllers;
using ObdeNix.LicenseKey.Regedit;
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Common.Tests
{
    public class ActivationTests
    {
        /// <summary>
        /// Calls the private ParseArguments on a MainForm made by GetUninitializedObject, so no
        /// constructor runs and no window is built. A TargetInvocationException is unwrapped so
        /// that Assert.Throws sees the parser's own exception type.
        /// </summary>
        static MyArguments Parse(params string[] args)
        {
            MethodInfo parse = typeof(MainForm).GetMethod("ParseArguments", BindingFlags.NonPublic | BindingFlags.Instance);
            object form = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(MainForm));
            try
            {
                return (MyArguments)parse.Invoke(form, new object[] { args });
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// Port 0 lets the system pick an unused loopback port. The listener is stopped at once so
        /// the caller can bind that port.
        /// </summary>
        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void ParsesLongAndShortFlagsAndRequiresEach()
        {
            // Flags with one dash and with two dashes are both accepted. The value 3 after -lang
            // is expected to give ENGLISH, and MainProcessName, never passed, stays empty.
            MyArguments a = Parse("--app-name", "X", "-key", "K", "--data", "D", "-api", "http://127.0.0.1:1/a", "-lang", "3", "--process-name", "P");
            Assert.Equal("X", a.AppName);
            Assert.Equal("K", a.Key);
            Assert.Equal("D", a.Data);
            Assert.Equal("http://127.0.0.1:1/a", a.ActivationAPIUrl);
            Assert.Equal(LANGUAGE_ENUM.ENGLISH, a.Language);
            Assert.Equal("P", a.ActivationProcessName);
            Assert.Equal(string.Empty, a.MainProcessName);

            // Leaving out --data must fail with this exact message, and a flag with no value after
            // it must also throw.
            Assert.Equal("Vui lòng truyền data", Assert.Throws<Exception>(() => Parse("--app-name", "X", "-key", "K", "-api", "u")).Message);
            Assert.Throws<Exception>(() => Parse("--app-name"));
        }

        [Fact]
        public void LicenceServerStandInRefusesActivation()
        {
            int port = FreePort();
            // As a background thread it lets the test process exit while the server still runs;
            // the half-second sleep gives the server time to start listening.
            new Thread(() => LicenseServerStub.Program.Main(new[] { port.ToString() })) { IsBackground = true }.Start();
            Thread.Sleep(500);

            FQResult result = HttpController.SendPostRequest("http://127.0.0.1:" + port + "/api/activation", new { Key = "K" }, null, 10000);

            // The server must answer with a non-OK result whose data carries its "key not found"
            // text.
            Assert.NotEqual(RESULT_ENUM.RS_OK, result.Result);
            Assert.Contains("key not found", result.Data.ToString());
        }
    }
}
