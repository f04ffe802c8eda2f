/*
 * Runs the same store-and-read check, for Base64 and for unencoded storage, in a fresh registry
 * key under the current user.
 */
using System;
using System.Linq;
using implement.Registry;
using Xunit;

namespace implement.Tests
{
    public class RegistryAgentTests
    {
        [Theory]
        [InlineData(RegistryAgent.EncodingType.Base64)]
        [InlineData(RegistryAgent.EncodingType.None)]
        public void StoresAndReadsSettings(RegistryAgent.EncodingType encoding)
        {
            var agent = new RegistryAgent(@"SOFTWARE\implement.Tests\" + Guid.NewGuid().ToString("N"),
                encoding, RegistryAgent.RegistryKeyType.CurrentUser);
            Assert.False(agent.Any());
            // A missing value reads as an empty string.
            Assert.Equal("", agent.GetString("GUID"));

            Assert.True(agent.TrySetString("GUID", "device-1"));
            Assert.Equal("device-1", agent.GetString("GUID"));
            Assert.True(agent.IsEquals("GUID", "device-1"));
            Assert.False(agent.IsEquals("GUID", "device-2"));
            Assert.True(agent.Any());

            // CollectInfo reports the decoded value under its name with kind String, even when it
            // is stored as Base64.
            RegistryAgent.RegistryKeyValue value = agent.CollectInfo().KeyValues.Single();
            Assert.Equal("GUID", value.Name);
            Assert.Equal("device-1", value.Value);
            Assert.Equal("String", value.Kind);
        }
    }
}
