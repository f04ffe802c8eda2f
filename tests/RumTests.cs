/*
 * Tests the telemetry record builder: a repeated property keeps its first value, messages lose
 * line breaks, and long values are cut to the maximum size. Type and exceptions go to their own
 * fields, and objects are serialized with private-sounding properties dropped. It then checks that
 * queued records go out as one PUT batch that survives a failed send.
 */
using System;
using System.Linq;
using implement.Rum;
using Newtonsoft.Json.Linq;
using Xunit;

namespace implement.Tests
{
    public class RumTests
    {
        /// <summary>
        /// Of these four properties only Name is free of the excluded words, so only Name survives
        /// serialization.
        /// </summary>
        private class Account
        {
            public string Name { get; set; } = "player";
            public string Password { get; set; } = "hunter2";
            public string accessToken { get; set; } = "tok";
            public string PhoneNumber { get; set; } = "010";
        }

        [Fact]
        public void EventKeepsFirstValueAndCleansMessages()
        {
            var data = new RumLogData("GET", "Event", EventState.Start, LogLevel.INFO)
                .AddProperty("Uri", "first")
                .AddProperty("Uri", "second")
                .AddMessage("line1\r\nline2\n")
                .AddProperty("Long", new string('x', RumLogData.MaxMessageSize + 10))
                .AddProperty("Type", "custom")
                .AddException(new InvalidOperationException("boom"));
            Assert.Equal("first", (string)data.Data["Uri"]);
            Assert.Equal("line1line2", (string)data.Data["Message"]);
            Assert.Equal(RumLogData.MaxMessageSize, ((string)data.Data["Long"]).Length);
            Assert.Equal("custom", data.Type);
            Assert.False(data.Data.ContainsKey("Type"));
            Assert.Contains("boom", (string)data.Data["Exception"]);
            Assert.Equal("Start", data.EventState);
            Assert.Equal("INFO", data.LogLevel);

            data.AddObject(new Account());
            // AddObject sets Type to the object's type name.
            Assert.Equal(typeof(Account).ToString(), data.Type);
            Assert.Equal(new[] { "Name" }, JObject.Parse(data.RawData).Properties().Select(p => p.Name));
            Assert.Equal(typeof(string).ToString(), data.SetType(typeof(string)).Type);
        }

        [Fact]
        public void SendAllPutsOneBatchAndKeepsItOnFailure()
        {
            int calls = 0;
            // The first request gets a 500, and later ones get 200.
            using (var server = new TestServer(r => Tuple.Create(++calls == 1 ? 500 : 200, "{}")))
            {
                RumConfig.Url = server.Url;
                RumStaticFields.Path = "rum";
                new RumLogData("T", "first-event", EventState.Start, LogLevel.INFO).Append();
                new RumLogData("T", "second-event", EventState.Failed, LogLevel.ERROR).Append();

                // The first send fails and keeps the batch, the second succeeds, and the third has
                // nothing to send, so the server sees two requests.
                RumExtensions.SendAll();
                RumExtensions.SendAll();
                RumExtensions.SendAll();

                Assert.Equal(2, server.Requests.Count);
                Assert.Equal("PUT", server.Requests[1].HttpMethod);
                Assert.Equal("/rum", server.Requests[1].Url.AbsolutePath);
                Assert.Equal("YOUR_RUM_API_KEY", server.Requests[1].Headers["x-api-key"]);
                JArray sent = (JArray)JObject.Parse(server.Bodies[1])["Data"];
                // The filter ignores any other records in the batch, and the two appended events
                // keep their order.
                Assert.Equal(new[] { "first-event", "second-event" },
                    sent.Select(e => (string)e["Event"]).Where(e => e.EndsWith("-event")));
            }
        }
    }
}
