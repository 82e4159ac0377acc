using Xunit;

namespace CRMTapiInterface.Tests.Jobs
{
    public class ConnectorTests
    {
        [Fact]
        public void ConnectorRegistersItsLinesAndAnOtherVersionIsRefused()
        {
            using (var manager = new Manager((Manager.Anna, "Line 201")))
            using (var connector = manager.Connect())
            using (var old = manager.Connect())
            {
                connector.Send("initconnector", ("host", "tapihost"), ("version", "8.1.3.0"));
                Assert.NotNull(connector.Next("connectorack"));
                connector.Send("addline", ("line", "Line 201"), ("callerNumber", "201"));
                Assert.NotNull(connector.Next("addlineack"));
                old.Send("initconnector", ("host", "oldhost"), ("version", "8.0.0.0"));
                Assert.Contains("8.0.0.0", (string)old.Next("error").Element("error"));
            }
        }
    }
}
