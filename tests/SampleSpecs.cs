/*
 * Sample tests for RunnerTests to run, each with a known outcome. SampleSpecs covers pass, fail,
 * tag-ignored, pending, inconclusive and self-ignoring tests. FlakySpecs alternates between
 * failing and passing, and ParallelSpecs passes only when its two tests run together.
 */
using System;
using System.Threading;
using TechTalk.SpecRun.Framework;

// Run by the runner in RunnerTests, each run filtered by class name.
namespace SpecRun.Tests.Samples
{
    /// <summary>
    /// The counts in RunnerTests show the runner classifying results by these exception types.
    /// </summary>
    public class PendingStepException : Exception { }
    public class InconclusiveException : Exception { }
    public class IgnoreException : Exception { }

    public class SampleSpecs : IDisposable
    {
        public static int Disposals;

        [Test("passes", "fast")] public void Passes() { }
        [Test("adds", "fast", "math")] public void Add() { }
        [Test("fails with 'quotes' | [brackets]")] public void Fails() { throw new InvalidOperationException("broken\nbadly"); }
        [Test("is skipped", "ignore")] public void IgnoredByTag() { throw new InvalidOperationException(); }
        [Test("is pending")] public void Pending() { throw new PendingStepException(); }
        [Test("is inconclusive")] public void Inconclusive() { throw new InconclusiveException(); }
        [Test("ignores itself")] public void IgnoredByException() { throw new IgnoreException(); }
        /// <summary>
        /// Interlocked keeps the count right when test threads dispose instances at the same time.
        /// </summary>
        public void Dispose() { Interlocked.Increment(ref Disposals); }
    }

    public class FlakySpecs
    {
        private static int attempts;

        /// <summary>
        /// Because attempts is static, calls alternate: 0 throws, 1 passes, 2 throws, and so on.
        /// </summary>
        [Test("fails every other time")] public void Flaky() { if (attempts++ % 2 == 0) throw new Exception("flaky"); }
    }

    /// <summary>
    /// Each test waits for the other, so both pass only when they run at the same time.
    /// </summary>
    public class ParallelSpecs
    {
        /// <summary>
        /// Both tests must reach the barrier within 5000 ms of each other, or the one waiting
        /// throws.
        /// </summary>
        private static readonly Barrier barrier = new Barrier(2);

        [Test("meets the other")] public void First() { if (!barrier.SignalAndWait(5000)) throw new TimeoutException(); }
        [Test("meets the first")] public void Second() { if (!barrier.SignalAndWait(5000)) throw new TimeoutException(); }
    }
}
