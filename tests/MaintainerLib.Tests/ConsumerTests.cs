/*
 * Tests Consumer with a string consumer whose ProcessTask can be held at a gate, fails on "bad",
 * and records finished and missed tasks. Tasks are expected to run in queue order on a thread
 * other than the caller's. Queued tasks should be drained before shutdown completes, and null and
 * filtered tasks refused. A ProcessTask exception should stop the consumer unless the handler
 * returns true.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace Ixrodor.Tests
{
	public class ConsumerTests
	{
		class TestConsumer : Consumer<string>
		{
			/// <summary>
			/// Starts open; a reset makes ProcessTask wait, so tasks pile up in the queue.
			/// </summary>
			public readonly ManualResetEvent Gate = new ManualResetEvent(true);
			public readonly AutoResetEvent Processed = new AutoResetEvent(false);
			public readonly List<string> Done = new List<string>();
			public readonly List<string> Missed = new List<string>();
			/// <summary>
			/// Null keeps the base handler's answer.
			/// </summary>
			public bool? GoOn;
			public int ConsumerThread;

			protected override void ProcessTask(string task)
			{
				Gate.WaitOne();
				ConsumerThread = Thread.CurrentThread.ManagedThreadId;
				if (task == "bad")
					throw new InvalidOperationException(task);
				Done.Add(task);
				Processed.Set();
			}

			protected override bool FilterTask(string task) { return task != "skip"; }
			protected override void ProcessMissedTask(string task) { Missed.Add(task); }

			protected override bool ProcessConsumerException(string task, Exception ex)
			{
				return GoOn ?? base.ProcessConsumerException(task, ex);
			}
		}

		[Fact]
		public void ProcessesQueuedTasksInOrderOnItsThreadBeforeShutdown()
		{
			var consumer = new TestConsumer();
			var done = Wait.OnShutdown(consumer);
			Assert.True(consumer.PrepareAndStartOrDestroy());

			consumer.Gate.Reset();
			Assert.True(consumer.ProcessAsync("a"));
			Assert.True(consumer.ProcessAsync("b"));
			Assert.True(consumer.ProcessAsync("c"));
			// Shutdown is requested while all three tasks are still queued, yet all three are
			// expected to finish.
			consumer.ShutdownAsync();
			consumer.Gate.Set();

			Wait.For(done);
			Assert.Equal(new[] { "a", "b", "c" }, consumer.Done);
			Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, consumer.ConsumerThread);
		}

		[Fact]
		public void NullFilteredAndLateTasksAreRefused()
		{
			var consumer = new TestConsumer();
			var done = Wait.OnShutdown(consumer);
			Assert.True(consumer.PrepareAndStartOrDestroy());

			Assert.Throws<ArgumentNullException>(() => consumer.ProcessAsync(null));
			// "skip" fails FilterTask, so ProcessAsync returns false and, unlike a late task, it
			// does not reach ProcessMissedTask.
			Assert.False(consumer.ProcessAsync("skip"));
			consumer.ShutdownAsync();
			Wait.For(done);

			Assert.False(consumer.ProcessAsync("late"));
			Assert.Empty(consumer.Done);
			Assert.Equal(new[] { "late" }, consumer.Missed);
		}

		[Fact]
		public void ProcessTaskExceptionStopsConsumerByDefault()
		{
			var consumer = new TestConsumer();
			var done = Wait.OnShutdown(consumer);
			Assert.True(consumer.PrepareAndStartOrDestroy());

			Assert.True(consumer.ProcessAsync("bad"));
			Wait.For(done);
			// Once the default handler has stopped the consumer, new tasks are refused and passed
			// to ProcessMissedTask.
			Assert.False(consumer.ProcessAsync("next"));
			Assert.Equal(new[] { "next" }, consumer.Missed);
		}

		[Fact]
		public void ProcessTaskExceptionGoesOnWhenHandlerReturnsTrue()
		{
			var consumer = new TestConsumer { GoOn = true };
			var done = Wait.OnShutdown(consumer);
			Assert.True(consumer.PrepareAndStartOrDestroy());

			Assert.True(consumer.ProcessAsync("bad"));
			Assert.True(consumer.ProcessAsync("good"));
			Wait.For(consumer.Processed);
			Assert.Equal(new[] { "good" }, consumer.Done);
			Assert.False(consumer.IsShutdownInitiated);

			consumer.ShutdownAsync();
			Wait.For(done);
		}
	}
}
