/*
 * Checks the Actor run cycle with TestActor. Engage runs on the worker's named thread, and
 * FinishProcessing follows whether Engage returns normally or throws.
 */
using System;
using System.Threading;
using Xunit;

namespace Ixrodor.Tests
{
	public class ActorTests
	{
		[Fact]
		public void EngageRunsOnOwnNamedThreadUntilShutdown()
		{
			var actor = new TestActor();
			var done = Wait.OnShutdown(actor);

			Assert.True(actor.PrepareAndStartOrDestroy());
			Wait.For(actor.Engaged);
			Assert.Equal(actor.WorkerName, actor.ThreadName);

			// TestActor's RequestShutdown sets Stop, which lets the blocked Engage return.
			actor.ShutdownAsync();
			Wait.For(done);
			Wait.For(actor.Destroyed);
			Assert.Equal(new[] { "engage", "finish" }, actor.Log);
		}

		[Fact]
		public void BeginProcessingFalseSkipsEngageAndCompletesByItself()
		{
			// With BeginProcessing false, neither Engage nor FinishProcessing runs, and the actor
			// completes without ShutdownAsync.
			var actor = new TestActor { Begin = false };
			var done = Wait.OnShutdown(actor);

			Assert.True(actor.PrepareAndStartOrDestroy());
			Wait.For(done);
			Assert.Empty(actor.Log);
		}

		[Fact]
		public void EngageExceptionGoesToProcessExceptionThenFinishProcessing()
		{
			var actor = new TestActor { Failure = new InvalidOperationException("boom") };
			var done = Wait.OnShutdown(actor);

			Assert.True(actor.PrepareAndStartOrDestroy());
			Wait.For(done);
			Assert.Equal(new[] { "engage", "exception: boom", "finish" }, actor.Log);
		}
	}
}
