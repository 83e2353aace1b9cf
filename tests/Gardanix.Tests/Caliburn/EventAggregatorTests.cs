using Caliburn.Micro;
using Xunit;

namespace Gardanix.Tests.Caliburn
{
    public class EventAggregatorTests
    {
        private class Sink : IHandle<string> { public string Got; public void Handle(string m) { Got = m; } }

        [Fact]
        public void PublishReachesSubscribedHandlerOnly()
        {
            var events = new EventAggregator();
            var sink = new Sink();
            events.Subscribe(sink);
            events.PublishOnCurrentThread("x");
            Assert.Equal("x", sink.Got);
            events.Unsubscribe(sink);
            events.PublishOnCurrentThread("y");
            Assert.Equal("x", sink.Got);
        }
    }
}
