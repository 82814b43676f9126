/*
 * Drives a KeyFilter with reports written as text and records what it asks for. Each raised event
 * goes to events as a "key action param" string, and each timer request goes to timer as true or
 * false. The overload that takes a filter keeps feeding one already built, so a test can check its
 * state part-way through.
 */
using System.Collections.Generic;
using Xunit;

namespace KeyControl.Tests
{
    /// <summary>
    /// KeyFilter's state tables, through its Input and its two callbacks. A report is written as
    /// "key action param", numbered as KeyDefs.
    /// </summary>
    public class KeyFilterTests
    {
        private readonly List<string>   events = new List<string>();
        private readonly List<bool>     timer = new List<bool>();

        private KeyFilter Play(uint thinningParam, params string[] reports)
        {
            KeyFilter filter = new KeyFilter(thinningParam);
            filter.OnEventRequested = (key, action, param) => events.Add(key + " " + action + " " + param);
            filter.OnTimerRequested = on => timer.Add(on);
            Play(filter, reports);
            return filter;
        }

        private static void Play(KeyFilter filter, params string[] reports)
        {
            foreach (string report in reports)
            {
                string[] values = report.Split(' ');
                filter.Input(uint.Parse(values[0]), uint.Parse(values[1]), uint.Parse(values[2]));
            }
        }

        [Fact]
        public void ASecondButtonPressedWhileOneIsHeldIsRejected()
        {
            // Key 3 is a button, with action 1 for press and 2 for release. Only the release of
            // button 1 raises an event and asks for the timer, and the tick turns the timer off.
            // Button 2, pressed while button 1 is held, raises nothing.
            Play(1, "3 1 1", "3 1 2", "3 2 2", "3 2 1", "5 0 0");
            Assert.Equal(new[] { "3 2 1" }, events);
            Assert.Equal(new[] { true, false }, timer);
        }

        [Fact]
        public void APressAfterAReleaseIsIgnoredUntilATimerTick()
        {
            // The second press and release arrive before the tick and raise nothing; after the
            // tick the same pair raises its event.
            Play(1, "3 1 1", "3 2 1", "3 1 2", "3 2 2", "5 0 0", "3 1 2", "3 2 2", "5 0 0");
            Assert.Equal(new[] { "3 2 1", "3 2 2" }, events);
            Assert.Equal(new[] { true, false, true, false }, timer);
        }

        [Fact]
        public void AButtonAboveTenRaisesNothing()
        {
            Play(1, "3 1 11", "3 2 11", "5 0 0");
            Assert.Empty(events);
            Assert.Empty(timer);
        }

        [Fact]
        public void TheKnobsFirstStepAsksForTheTimerAndTheCountIsReportedOneWindowLater()
        {
            KeyFilter filter = Play(1, "2 1 0");
            Assert.Empty(events);
            Assert.Equal(new[] { true }, timer);
            // two counted steps, the window's ticks, then a step that closes it
            Play(filter, "2 1 0", "5 0 0", "5 0 0", "5 0 0", "2 1 0", "2 1 0", "5 0 0", "5 0 0", "5 0 0", "5 0 0");
            // The two events with param 2 carry the count of the two steps from an earlier window;
            // the timer is turned off only once over the whole run.
            Assert.Equal(new[] { "2 1 0", "2 1 0", "2 1 2", "2 1 2" }, events);
            Assert.Equal(new[] { true, false }, timer);
        }

        [Fact]
        public void ThinningCountsStepsOfBothDirectionsTogether()
        {
            // With thinning 2, a step up and a step down together make one event, reported with
            // the direction of the second step.
            Play(2, "2 1 0", "2 2 0", "5 0 0");
            Assert.Equal(new[] { "2 2 0" }, events);
        }

        [Fact]
        public void ADeviceLostReportReturnsEveryTableToIdle()
        {
            // a released button takes a press again at once
            KeyFilter filter = Play(1, "3 1 2", "3 2 2", "1 0 2", "3 1 2", "3 2 2", "1 0 2");
            Assert.Equal(new[] { "3 2 2", "3 2 2" }, events);
            Assert.Equal(new[] { true, false, true, false }, timer);
            // and the knob's count of the closed window is cleared
            Play(filter, "2 1 0", "2 1 0", "5 0 0", "5 0 0", "5 0 0", "2 1 0", "1 0 2", "2 1 0", "5 0 0");
            // After the lost report the next step asks for the timer again, and all three knob
            // events carry param 0.
            Assert.Equal(new[] { "3 2 2", "3 2 2", "2 1 0", "2 1 0", "2 1 0" }, events);
            Assert.Equal(new[] { true, false, true, false, true, false, true }, timer);
        }
    }
}
