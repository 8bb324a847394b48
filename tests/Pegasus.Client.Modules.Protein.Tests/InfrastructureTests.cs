/*
 * Checks that Extensions.RunOnUI decides by thread rather than by context instance. On the thread
 * that holds the UI context it runs the action at once, even when that thread's current context is
 * another object, and from any other thread it only posts it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Pegasus.Client.Core.Infrastructure;
using Xunit;

namespace Pegasus.Client.Modules.Protein.Tests
{
    public class InfrastructureTests : IDisposable
    {
        public void Dispose()
        {
            // The UI context is static and the current context belongs to the test thread, so both
            // are cleared for later tests.
            Extensions.UISynchronizationContext = null;
            SynchronizationContext.SetSynchronizationContext(null);
        }

        [Fact]
        public void RunOnUIRunsAtOnceOnTheUiThreadWhateverItsContextInstanceAndPostsFromAnotherThread()
        {
            var posted = new List<SendOrPostCallback>();
            Extensions.UISynchronizationContext = new PostingContext(posted);
            SynchronizationContext.SetSynchronizationContext(new PostingContext(posted)); // as WPF, a new instance per dispatcher operation
            var runs = 0;

            Extensions.RunOnUI(() => runs++);
            Assert.Equal(1, runs);
            Assert.Empty(posted);

            var other = new Thread(() => Extensions.RunOnUI(() => runs++));
            other.Start();
            other.Join();
            Assert.Equal(1, runs);
            // Running the recorded callback stands in for the UI thread; only then does the count
            // reach 2.
            posted.Single()(null);
            Assert.Equal(2, runs);
        }

        private sealed class PostingContext : SynchronizationContext
        {
            private readonly List<SendOrPostCallback> _posted;

            public PostingContext(List<SendOrPostCallback> posted)
            {
                _posted = posted;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                _posted.Add(d);
            }
        }
    }
}
