using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using MinoTia.RS.DataContracts;
using MinoTia.RS.FaultContracts;
using MinoTia.RS.ServiceContracts;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MinoTia.RS.Tests
{
    /// <summary>
    /// Starts the stand-ins and the service as their starts do, and calls the service through a WCF client.
    /// </summary>
    public class ReportingServiceTests : IClassFixture<ReportingServiceTests.Servers>
    {
        /// <summary>
        /// Four levels up from the test binaries, for example from tests/bin/Debug/net48 to the
        /// folder that holds src, stubs and tests.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        private static readonly string ServiceBin = Path.Combine(Root, "src/bin/Debug/net48");
        private const string ReportServerUrl = "http://127.0.0.1:8091/ReportServer/ReportService2005.asmx";

        public class Servers : IDisposable
        {
            private readonly Process _stubs = Start(Path.Combine(Root, "stubs/bin/Debug/net48/Stubs.exe"));
            private readonly Process _service = Start(Path.Combine(ServiceBin, "MinoTia.RS.ReportingService.exe"));

            public void Dispose()
            {
                _stubs.Kill();
                _service.Kill();
            }
        }

        private static Process Start(string exe)
        {
            var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading one line waits for the program's listening banner, so its hosts are open
            // before any test calls them.
            process.StandardOutput.ReadLine();
            return process;
        }

        /// <summary>Calls the service on the port, with the sign-in headers given as name, value pairs.</summary>
        private static T Call<T>(Func<IReportingService, T> operation, int port = 8090, params string[] claims)
        {
            // A new channel is made for each call. Claims come as name, value pairs, so "PKs",
            // "12" becomes one header named PKs with the value 12 in the sign-in namespace; an odd
            // count throws IndexOutOfRangeException on the last name.
            IReportingService client = ChannelFactory<IReportingService>.CreateChannel(new BasicHttpBinding(), new EndpointAddress("http://127.0.0.1:" + port + "/ReportingService"));
            using (new OperationContextScope((IContextChannel)client))
            {
                for (int i = 0; i < claims.Length; i += 2)
                {
                    OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader(claims[i], "urn:minotia:security:authorization", claims[i + 1]));
                }
                return operation(client);
            }
        }

        /// <summary>Runs a copy of the service on port 8093 with its configuration edited (old, new pairs), and calls it.</summary>
        private static void WithConfiguration(Action<IReportingService> calls, params string[] edits)
        {
            // Each run gets a fresh temporary folder holding a full copy of the service's build
            // output, which the finally block below deletes.
            string bin = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(bin);
            foreach (string file in Directory.GetFiles(ServiceBin))
            {
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            }
            string configFile = Path.Combine(bin, "MinoTia.RS.ReportingService.exe.config");
            // Moving every ":8090/" to ":8093/" keeps the copy off the fixture's port. Each edit
            // then replaces plain text, so an old string that is not in the file changes nothing.
            string config = File.ReadAllText(configFile).Replace(":8090/", ":8093/");
            for (int i = 0; i < edits.Length; i += 2)
            {
                config = config.Replace(edits[i], edits[i + 1]);
            }
            File.WriteAllText(configFile, config);
            Process service = Start(Path.Combine(bin, "MinoTia.RS.ReportingService.exe"));
            try
            {
                Call(client => { calls(client); return 0; }, 8093);
            }
            finally
            {
                service.Kill();
                Directory.Delete(bin, true);
            }
        }

        private static object[] Fields(UPD credentials)
        {
            return new object[] { credentials.User, credentials.Password, credentials.Domain, credentials.HasDomain };
        }

        private static IEnumerable<string> Paths(ReportsTree.Node node)
        {
            // Flattens the tree depth first, each child's path ahead of its descendants'; the
            // root's own path is left out and a null Lnk counts as no children.
            return (node.Lnk ?? new List<ReportsTree.Node>()).SelectMany(child => new[] { child.Path }.Concat(Paths(child)));
        }

        [Fact]
        public void GetReportingServerURL_IsTheSettingLessItsLastElement()
        {
            Assert.Equal(new Uri("http://127.0.0.1:8091/ReportServer"), Call(client => client.GetReportingServerURL()));
        }

        [Fact]
        public void GetReportingServerCredentials_ParsesDomainBackslashUser()
        {
            UPD credentials = Call(client => client.GetReportingServerCredentials());

            Assert.Equal(new object[] { "reports", "secret", "HM3", true }, Fields(credentials));
        }

        [Fact]
        public void GetReportingServerCredentials_ParsesTheFormsWithoutAndAfterTheDomain()
        {
            WithConfiguration(client =>
            {
                UPD credentials = client.GetReportingServerCredentials();
                // The two-part form leaves Domain null and HasDomain false; in the three-part form
                // below the domain comes last.
                Assert.Equal(new object[] { "reports", "secret", null, false }, Fields(credentials));
            }, "HM3\\reports|secret", "reports|secret");
            WithConfiguration(client =>
            {
                UPD credentials = client.GetReportingServerCredentials();
                Assert.Equal(new object[] { "reports", "secret", "HM3", true }, Fields(credentials));
            }, "HM3\\reports|secret", "reports|secret|HM3");
        }

        [Fact]
        public void Settings_MissingEmptyOrBroken_Fault()
        {
            WithConfiguration(client =>
            {
                Assert.Throws<FaultException<InvalidReportingServerURLException>>(() => client.GetReportingServerURL());
                Assert.Throws<FaultException<InvalidUDPException>>(() => client.GetReportingServerCredentials());
            }, "key=\"ReportingServicesURL\"", "key=\"Other\"", "HM3\\reports|secret", "");
            WithConfiguration(client =>
            {
                Assert.Throws<FaultException<InvalidReportingServerURLException>>(() => client.GetReportingServerURL());
                Assert.Throws<FaultException<InvalidUDPException>>(() => client.GetReportingServerCredentials());
            }, ReportServerUrl, "no-url", "HM3\\reports|secret", "a|b|c|d");
        }

        [Fact]
        public void GetContextInfo_EncodesSuperUserDomainAndPKs()
        {
            string domain = "646F6D" + String.Concat(Enumerable.Repeat("20", 23));

            // Expected: 0x, four hex digits for SuperUser (0001 with the claim, 0000 without), a
            // 26-byte domain field of the domain's character codes padded with 20 (a space), then
            // four hex digits per PK in order, so 12 and 7 give 000C0007; without CurrentDomain
            // all 26 bytes are 20.
            Assert.Equal("0x0001" + domain + "000C0007", Call(client => client.GetContextInfo(), 8090, "CurrentDomain", "dom", "SuperUser", "1", "PKs", "12,7"));
            Assert.Equal("0x0000" + domain + "000C0007", Call(client => client.GetContextInfo(), 8090, "CurrentDomain", "dom", "PKs", "12,7"));
            Assert.Equal("0x0000" + String.Concat(Enumerable.Repeat("20", 26)) + "000C", Call(client => client.GetContextInfo(), 8090, "PKs", "12"));
        }

        [Fact]
        public void GetReports_HoldsThePermittedReportsOnly()
        {
            ReportsTree tree = Call(client => client.GetReports("/HM3"), 8090, "PKs", "12");

            Assert.Equal(new[] { "HM3 Reports", "/HM3" }, new[] { tree.Root.Name, tree.Root.Path });
            // With only PK 12 claimed, the paths below the root are compared after sorting, so the
            // order in which the service builds the tree does not matter.
            Assert.Equal(new[] { "/HM3/Finance", "/HM3/Finance/Budget", "/HM3/Finance/Sales", "/HM3/Finance/Sales/Q1" }, Paths(tree.Root).OrderBy(path => path));
        }

        [Fact]
        public void GetReports_BadFolderOrUnreachableServers_Fault()
        {
            Assert.Throws<FaultException<RelativeFolderFormatException>>(() => Call(client => client.GetReports("HM3")));
            Assert.Throws<FaultException<RelativeFolderFormatException>>(() => Call(client => client.GetReports("/HM3/")));
            Assert.Contains("/Nothing", Assert.Throws<FaultException<ReportingServerNotAvailableException>>(() => Call(client => client.GetReports("/Nothing"))).Detail.Message);
            // Pointing the report server address at a port where nothing listens gives
            // ReportingServerNotAvailableException; the next line does the same to the PDP address
            // and expects PDPNotAvailableException.
            WithConfiguration(client => Assert.Throws<FaultException<ReportingServerNotAvailableException>>(() => client.GetReports("/HM3")), ":8091/", ":8099/");
            WithConfiguration(client => Assert.Throws<FaultException<PDPNotAvailableException>>(() => client.GetReports("/HM3")), ":8092/", ":8098/");
        }
    }
}
