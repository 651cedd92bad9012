using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Xunit;
using ZalbeLio.Components.Log;
using ZentaVik.Settings.Helpers;

namespace ZentaVik.Tests
{
    /// <summary>
    /// Logging: the debug log reaches the debug line and the service; log items collect
    /// into sessions.
    /// </summary>
    [Collection("DebugLogHelper")]
    public class LogTests
    {
        [Fact]
        public void DebugLogHelperWritesTheDebugLineAndHandsTheItemToTheService()
        {
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            // The debug line goes to Trace, so a listener catches it. Removing the listener in
            // finally keeps it away from other tests.
            Trace.Listeners.Add(listener);
            var service = new ServiceRecorder();
            try
            {
                DebugLogHelper.Instance.Info("log test line", service.Sender);
                // With no service sender the line is still traced, but no service call is
                // recorded.
                DebugLogHelper.Instance.Info("log test without service", null);
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            Assert.Contains(" log test line", log.ToString());
            Assert.Contains(" log test without service", log.ToString());
            // Only the first line reaches the service, as a single AddToDebugLog call that carries
            // the item as JSON.
            var json = Assert.Single(service.Calls).Substring("AddToDebugLog ".Length);
            var item = Assert.IsType<McSystemLogItem>(JsonConvert.DeserializeObject<McSerializedItem>(json).GetItem());
            // The item keeps the text and is named Service.
            Assert.Equal(("log test line", "Service"), (item.Info, item.Name));
        }

        [Fact]
        public void SerializedItemsCollectIntoTheCurrentSessionByTheirType()
        {
            var sessions = new McSessionLogItems();
            var first = new McSerializedItem();
            first.SetItem(new McSystemLogItem { Info = "service one" });
            var second = new McSerializedItem();
            second.SetItem(new McGuiLogItem { Info = "gui" });

            // AddEntry also takes the JSON form and returns the item it decoded.
            Assert.Equal("service one", ((McSystemLogItem)sessions.AddEntry(first.GetJsonRepresentation())).Info);
            sessions.AddEntry(second.GetJsonRepresentation());
            sessions.AddEntry(new McSystemLogItem { Info = "service two" });
            // NewSession opens a fresh current session. Earlier entries stay in Sessions[0],
            // grouped by item type.
            sessions.NewSession();
            sessions.AddEntry(new McGuiLogItem { Info = "next" });

            // Keys are full type names, so only the part after the last dot is compared.
            var events = sessions.Sessions[0].EventTypes.ToDictionary(e => e.Key.Split('.').Last(), e => e.Value.Select(i => i.GetItem().ToString()));
            Assert.Equal(new[] { "service one", "service two" }, events["McSystemLogItem"]);
            Assert.Equal(new[] { "gui" }, events["McGuiLogItem"]);
            Assert.Equal("next", sessions.GetCurrentSession().EventTypes.Single().Value.Single().GetItem().ToString());
        }
    }
}
