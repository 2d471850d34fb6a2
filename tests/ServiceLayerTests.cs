/*
 * Checks that BctServiceCore opens its driver wrapper service hosts on RegisterHosts and closes
 * them on Dispose. Also checks that the system info model lists the simulated processor's items
 * once the shared client fixture is set up.
 */
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Xtu3ServiceLayer;
using Xunit;

namespace Tests
{
    public class BctServiceCoreTests
    {
        private static CommunicationState State(BctServiceCore.BctServiceCore core, string host)
        {
            // Reads a private ServiceHost field by its name. If that field is renamed, GetField
            // returns null and the next call throws a NullReferenceException.
            var field = typeof(BctServiceCore.BctServiceCore).GetField(host, BindingFlags.NonPublic | BindingFlags.Instance);
            return ((ServiceHost)field.GetValue(core)).State;
        }

        [Fact]
        public void RegisterHostsOpensTheDriverWrapperHostsAndDisposeClosesThem()
        {
            var core = new BctServiceCore.BctServiceCore();
            core.RegisterHosts();
            Assert.Equal(CommunicationState.Opened, State(core, "acpiDriverServiceHost"));
            Assert.Equal(CommunicationState.Opened, State(core, "watchdogDriverServiceHost"));
            // The hosts are expected to open even though the ACPI driver wrapper reports itself
            // invalid here.
            Assert.False(new BravaRex.Common.AcpiDriverWrapper().IsValid);

            core.Dispose();
            Assert.Equal(CommunicationState.Closed, State(core, "acpiDriverServiceHost"));
            Assert.Equal(CommunicationState.Closed, State(core, "watchdogDriverServiceHost"));
        }
    }

    [Collection("Client")]
    public class Xtu3SystemInfoModelTests
    {
        /// <summary>
        /// The fixture is taken, unused, so that xUnit sets up the shared "Client" collection
        /// fixture before these tests run.
        /// </summary>
        public Xtu3SystemInfoModelTests(CoreServerFixture fixture)
        {
        }

        [Fact]
        public void TheModelListsTheSimulatedProcessorsItems()
        {
            var model = new Xtu3SystemInfoModel();
            Assert.True(model.Initialize());
            var components = model.GetSystemComponents();
            Assert.Equal("12", components.Single(c => c.Id == "LogicalCpuCores").Value);
            Assert.StartsWith("Simulated Six-Core Processor", components.Single(c => c.Id == "BrandString").Value);
            Assert.All(components, c => Assert.False(string.IsNullOrEmpty(c.Category)));
        }
    }
}
