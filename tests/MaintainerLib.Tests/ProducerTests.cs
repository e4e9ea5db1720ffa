/*
 * Tests Producer with a subclass that takes its packets from a queue and returns null once the
 * queue is empty. Each packet is expected to be dispatched in order, and the producer should
 * complete by itself after null. A retrieve or dispatch exception should go to its own handler and
 * be skipped, unless the handler returns false, which stops the producer.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Ixrodor.Tests
{
	public class ProducerTests
	{
		/// <summary>
		/// 주어진 항목을 차례로 꺼내는 생산자입니다. 예외 항목은 RetrievePacket에서, "bad"는 DispatchPacket에서 던집니다.
		/// </summary>
		class TestProducer : Producer<string>
		{
			public readonly Queue<object> Source;
			public readonly List<string> Dispatched = new List<string>();
			public readonly List<string> Errors = new List<string>();
			public bool? GoOn;

			public TestProducer(params object[] items) { Source = new Queue<object>(items); }

			protected override string RetrievePacket()
			{
				if (Source.Count == 0)
					return null;
				var item = Source.Dequeue();
				if (item is Exception)
					throw (Exception)item;
				return (string)item;
			}

			protected override void DispatchPacket(string packet)
			{
				if (packet == "bad")
					throw new InvalidOperationException(packet);
				Dispatched.Add(packet);
			}

			/// <summary>
			/// Handles RetrievePacket failures; the overload below, which also gets the packet,
			/// handles DispatchPacket failures.
			/// </summary>
			protected override bool ProcessProducerException(Exception ex)
			{
				Errors.Add("retrieve");
				return GoOn ?? base.ProcessProducerException(ex);
			}

			protected override bool ProcessProducerException(string task, Exception ex)
			{
				Errors.Add("dispatch " + task);
				return GoOn ?? base.ProcessProducerException(task, ex);
			}

			protected override void RequestShutdown() { }
			protected override void DestroyImmediately() { }
		}

		[Fact]
		public void DispatchesEachPacketUntilNullThenCompletesByItself()
		{
			var producer = new TestProducer("a", "b");
			var done = Wait.OnShutdown(producer);

			Assert.True(producer.PrepareAndStartOrDestroy());
			Wait.For(done);
			Assert.Equal(new[] { "a", "b" }, producer.Dispatched);
		}

		[Fact]
		public void ExceptionsGoOnByDefault()
		{
			var producer = new TestProducer(new InvalidOperationException(), "bad", "c");
			var done = Wait.OnShutdown(producer);

			Assert.True(producer.PrepareAndStartOrDestroy());
			Wait.For(done);
			// Each failure goes to its own handler and is skipped; the queue then yields "c" and
			// then null.
			Assert.Equal(new[] { "retrieve", "dispatch bad" }, producer.Errors);
			Assert.Equal(new[] { "c" }, producer.Dispatched);
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void ExceptionStopsWhenHandlerReturnsFalse(bool inRetrieve)
		{
			// The object cast gives the conditional one type, since Exception and string have no
			// common one.
			var producer = new TestProducer(inRetrieve ? new InvalidOperationException() : (object)"bad", "c");
			producer.GoOn = false;
			var done = Wait.OnShutdown(producer);

			Assert.True(producer.PrepareAndStartOrDestroy());
			Wait.For(done);
			Assert.Single(producer.Errors);
			Assert.Empty(producer.Dispatched);
		}
	}
}
