/*
 * Exercises FatalityPlaqueQueue from its public calls: which observed casualties get queued, how
 * delay and fade values are clamped, and how queued plaques wait out activity, start in arrival
 * order, advance on crossfade and are acknowledged.
 */
using Xunit;

namespace KerbalMemorial.Tests
{
    /// <summary>The order and timing of death plaques.</summary>
    public class PlaqueQueueTests
    {
        private static Casualty Death(string id) => new Casualty { Id = id, Status = "Dead" };

        [Fact]
        public void OnlyFreshDeathsAreQueuedOnce()
        {
            var queue = new FatalityPlaqueQueue();
            // Each of these four calls sets one blocking condition (either flag, enabled false, or
            // a non-Dead status), so only the later plain call for "a" queues it.
            Assert.False(queue.Observe(Death("a"), true, false));
            Assert.False(queue.Observe(Death("a"), false, true));
            Assert.False(queue.Observe(Death("a"), false, false, enabled: false));
            Assert.False(queue.Observe(new Casualty { Id = "m", Status = "Missing" }, false, false));
            Assert.True(queue.Observe(Death("a"), false, false));
            // After Clear, "a" is still refused and Count is 0, so clearing empties the queue
            // without forgetting ids already seen.
            queue.Clear();
            Assert.False(queue.Observe(Death("a"), false, false));
            Assert.Equal(0, queue.Count);
        }

        [Fact]
        public void DelayAndFadeDurationAreClamped()
        {
            // An out-of-range delay of 7 comes back as 5, while a NaN fade falls back to the
            // default value.
            Assert.Equal(5, FatalityPlaqueQueue.ClampDelay(7));
            Assert.Equal(FatalityPlaqueQueue.DefaultFadeDuration, FatalityPlaqueQueue.ClampFadeDuration(double.NaN));
        }

        [Fact]
        public void PlaquesWaitOutActivityAndStartInArrivalOrder()
        {
            var queue = new FatalityPlaqueQueue();
            queue.Observe(Death("a"), false, false, 10, true, 1.5);
            queue.Observe(Death("b"), false, false, 11, true, 1.5);
            // Readiness waits 1.5 after the latest arrival at 11, so 12 is too early and 12.5 is
            // the first passing time.
            Assert.False(queue.IsReady(12));
            // "b" cannot start ahead of "a", however much time has passed.
            Assert.False(queue.TryStart("b", 20));
            Assert.True(queue.TryStart("a", 12.5));
            queue.NoteActivity(30);
            Assert.True(queue.IsReady(12.6));
            // Activity at 30 pushes the crossfade back to 30 + 1.5 = 31.5.
            Assert.False(queue.TryAdvanceForCrossfade("a", 31));
            Assert.True(queue.TryAdvanceForCrossfade("a", 31.5));
            Assert.Equal("b", queue.Current);
            // Once "b" is current, acknowledging "a" no longer succeeds.
            Assert.False(queue.Acknowledge("a"));
            Assert.True(queue.Acknowledge("b"));
            Assert.Null(queue.Current);
        }
    }
}
