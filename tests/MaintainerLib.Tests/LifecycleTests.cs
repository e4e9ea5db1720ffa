/*
 * Tests the AsyncWorker lifecycle with Probe, which logs each step it is given.
 */
using Xunit;

namespace Ixrodor.Tests
{
	public class LifecycleTests
	{
		[Fact]
		public void StartShutdownFiresShutdownCompletedOnceAndDestroys()
		{
			var worker = new Probe();
			int fired = 0;
			worker.ShutdownCompleted += delegate { fired++; };

			Assert.True(worker.PrepareAndStartOrDestroy());
			Assert.False(worker.IsShutdownInitiated);
			// The second call is expected to do nothing. Because Probe has no pending work, every
			// step through destroy is expected to finish within the first call.
			worker.ShutdownAsync();
			worker.ShutdownAsync();

			Assert.Equal(1, fired);
			Assert.True(worker.IsDestroyed);
			Assert.Equal(new[] { "prepare", "start", "shutdown", "complete", "destroy" }, worker.Log);
		}

		[Fact]
		public void FailedPrepareDestroysWorker()
		{
			var worker = new Probe { FailPrepare = true };

			Assert.False(worker.PrepareOrDestroy());
			Assert.True(worker.IsDestroyed);
			Assert.Equal(new[] { "prepare", "destroy" }, worker.Log);
		}

		[Fact]
		public void FailedInnerPrepareRollsBackThoseBeforeItAndOuter()
		{
			var before = new Probe();
			var failing = new Probe { FailPrepare = true };
			var after = new Probe();
			var outer = new Probe(before, failing, after);

			Assert.False(outer.PrepareOrDestroy());
			Assert.Equal(new[] { "prepare", "rollback", "destroy" }, before.Log);
			Assert.Equal(new[] { "prepare", "destroy" }, failing.Log);
			// Inner workers registered before the failing one are rolled back and destroyed, the
			// failing one is only destroyed, and those after it are never prepared.
			Assert.Equal(new[] { "destroy" }, after.Log);
			Assert.Equal(new[] { "prepare", "rollback", "destroy" }, outer.Log);
		}
	}
}
