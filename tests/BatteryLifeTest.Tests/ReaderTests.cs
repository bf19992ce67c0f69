/*
 * Checks the battery and machine readers where the Windows queries they use return nothing, and
 * the conversion rules their callers rely on. Wmi.Long and Wmi.Bool read one column of a returned
 * row and give null for a missing key or a value they cannot convert. MachineInfo builds a display
 * name from its maker, model and family fields.
 */
using System.Collections.Generic;
using LanmeLio.Kit;
using LanmeLio.LifeTest;
using Xunit;

namespace BatteryLifeTest.Tests
{
    /// <summary>The Windows readers where they run here, and the rules their callers rest on.</summary>
    public class ReaderTests
    {
        [Fact]
        public void WithoutWindowsTheWindowSaysTheBatteryCantBeReadAndOffersTryAgain()
        {
            // With no arguments the window reads the real battery; where none can be read, it
            // shows the error card with a retry button.
            using (var w = new Window())
            {
                Assert.Equal("Could not read the battery", w.Card<MessageCard>().Title);
                Assert.NotNull(w.Button("Try again"));
            }
        }

        [Fact]
        public void WmiAnswersNothingHereAndReadsAnyNumberItHandsBack()
        {
            Assert.Empty(Wmi.Query(@"root\wmi", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity", 5000));
            // One row shaped like a query result: a uint, a numeric string, a ulong too large for
            // a long, and a bool.
            var row = new Dictionary<string, object> { { "A", (uint)41500 }, { "C", "12" }, { "D", ulong.MaxValue }, { "E", true } };
            Assert.Equal(41500, Wmi.Long(row, "A"));
            // A string that parses as a number is accepted as well as the numeric types; the ulong
            // beyond long's range gives null rather than an overflowed value.
            Assert.Equal(12, Wmi.Long(row, "C"));
            Assert.Null(Wmi.Long(row, "D"));
            Assert.Null(Wmi.Long(row, "missing"));
            Assert.True(Wmi.Bool(row, "E"));
            Assert.Null(Wmi.Bool(row, "missing"));
        }

        [Fact]
        public void TheMachineIsNamedByItsModelOrAsThisPc()
        {
            // With nothing from the machine queries, Collect falls back to the generic name.
            Assert.Equal("This PC", MachineInfo.Collect().DisplayName);
            Assert.Equal("HP EliteBook 840 G5", Demo.Machine().DisplayName);
            // The maker name is reduced to its usual short form, dropping a corporate suffix, and
            // put in front of the model.
            Assert.Equal("Dell Latitude 7490", new MachineInfo { Manufacturer = "Dell Inc.", Model = "Latitude 7490" }.FriendlyModel);
            // When the model field holds a code rather than a name, the family field supplies the
            // name, and an all-capitals maker is recased.
            Assert.Equal("Lenovo ThinkPad T480", new MachineInfo { Manufacturer = "LENOVO", Model = "20L5CTO1WW", Family = "ThinkPad T480" }.FriendlyModel);
            // Placeholder maker and model values give no friendly name at all.
            Assert.Null(new MachineInfo { Manufacturer = "System manufacturer", Model = "System Product Name" }.FriendlyModel);
            // A hypervisor's maker and model mark the machine as virtual.
            Assert.True(new MachineInfo { Manufacturer = "Microsoft Corporation", Model = "Virtual Machine" }.IsVirtualMachine);
            Assert.False(Demo.Machine().IsVirtualMachine);
        }
    }
}
