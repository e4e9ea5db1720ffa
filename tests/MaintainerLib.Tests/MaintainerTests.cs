/*
 * Tests Maintainer with a subclass whose Maintain counts each call on a semaphore, returns a
 * settable interval and can throw. Calls are expected to repeat at the returned interval, and
 * RequestMaintaining should run one at once. An exception should be ignored unless the handler
 * returns false.
 */
using System;
using System.Threading;
using Xunit;

namespace Ixrodor.Tests
{
	public class MaintainerTests
	{
		class TestMaintainer : Maintainer
		{
			public readonly SemaphoreSlim Calls = new SemaphoreSlim(0);
			public TimeSpan Interval = TimeSpan.FromMilliseconds(10);
			public bool Fail;
			public bool? GoOn;

			protected override TimeSpan? Maintain()
			{
				// Read before Release, so a change the test makes after seeing a call takes effect
				// from the next call.
				var interval = Interval;
				Calls.Release();
				if (Fail)
					throw new InvalidOperationException("maintain");
				return interval;
			}

			protected override bool ProcessMaintainerException(Exception ex)
			{
				return GoOn ?? base.ProcessMaintainerException(ex);
			}
		}

		static void WaitCalls(TestMaintainer maintainer, int count)
		{
			for (int i = 0; i < count; i++)
				Assert.True(maintainer.Calls.Wait(Wait.Timeout));
		}

		[Fact]
		public void MaintainRepeatsRunsOnRequestAndStopsOnShutdown()
		{
			var maintainer = new TestMaintainer();
			var done = Wait.OnShutdown(maintainer);
			Assert.True(maintainer.PrepareAndStartOrDestroy());

			WaitCalls(maintainer, 3);
			// The next call still follows the 10 ms returned by the previous one; after it, only
			// RequestMaintaining can bring a call within the timeout.
			maintainer.Interval = TimeSpan.FromHours(1);
			WaitCalls(maintainer, 1);
			maintainer.RequestMaintaining();
			WaitCalls(maintainer, 1);

			maintainer.ShutdownAsync();
			Wait.For(done);
		}

		[Fact]
		public void MaintainExceptionGoesOnByDefault()
		{
			var maintainer = new TestMaintainer { Fail = true };
			Assert.True(maintainer.PrepareAndStartOrDestroy());

			maintainer.RequestMaintaining();
			WaitCalls(maintainer, 1);
			maintainer.RequestMaintaining();
			WaitCalls(maintainer, 1);
			Assert.False(maintainer.IsShutdownInitiated);
			maintainer.ShutdownAsync();
		}

		[Fact]
		public void MaintainExceptionStopsWhenHandlerReturnsFalse()
		{
			var maintainer = new TestMaintainer { Fail = true, GoOn = false };
			var done = Wait.OnShutdown(maintainer);
			Assert.True(maintainer.PrepareAndStartOrDestroy());

			maintainer.RequestMaintaining();
			Wait.For(done);
		}
	}
}
