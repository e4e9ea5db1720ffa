/*
 * Tests AsyncCollection and AsyncManager through small subclasses that expose their protected add
 * and remove calls. The items are TestActor instances, whose Stop and Hold events let a test
 * decide when an item ends and when its shutdown may finish. Items are expected to be listed in
 * add order and to leave when they end. Removed items are shut down, refused or late items are
 * destroyed, and the owner's completion waits for every item.
 */
using System;
using System.Threading;
using Xunit;

namespace Ixrodor.Tests
{
	public class CollectionTests
	{
		class TestCollection : AsyncCollection<TestActor>
		{
			public readonly ManualResetEvent ItemLeft = new ManualResetEvent(false);
			public TestActor Ended;
			public bool Accept = true;

			public bool Add(TestActor item) { return PrepareAndAddItem(item); }
			public bool Remove(TestActor item) { return RemoveAndShutdownItem(item); }
			public int RemoveWhere(Func<TestActor, bool> predicate) { return RemoveAndShutdownItems(predicate); }

			/// <summary>
			/// Accept lets a test refuse the next add.
			/// </summary>
			protected override bool CheckToAdd(TestActor item) { return Accept; }
			protected override void OnItemShutdownCompleted(TestActor item) { Ended = item; }
			protected override void OnItemUnregistered(TestActor item) { ItemLeft.Set(); }
		}

		class TestManager : AsyncManager
		{
			public TestManager(params AsyncWorker[] inner)
			{
				foreach (var obj in inner)
					RegisterInnerWorker(obj);
			}

			protected override void DestroyImmediately() { }
		}

		static TestCollection StartCollection()
		{
			var collection = new TestCollection();
			Assert.True(collection.PrepareAndStartOrDestroy());
			return collection;
		}

		[Fact]
		public void ItemsStartAreListedLeaveWhenEndedAndStopWithCollection()
		{
			var collection = StartCollection();
			var done = Wait.OnShutdown(collection);
			var a = new TestActor();
			var b = new TestActor();

			Assert.True(collection.Add(a));
			Assert.True(collection.Add(b));
			Wait.For(a.Engaged);
			Assert.Equal(new[] { a, b }, collection.GetCollection());
			Assert.Equal(new[] { a.WorkerName, b.WorkerName }, collection.ToArrayLocked(x => x.WorkerName));

			// Ending a's Engage makes a complete by itself; the collection then reports it and
			// unregisters it.
			a.Stop.Set();
			Wait.For(collection.ItemLeft);
			Assert.Same(a, collection.Ended);
			Assert.Equal(new[] { b }, collection.GetCollection());

			// With Hold reset, b blocks in FinishProcessing, so the collection's shutdown cannot
			// complete; WaitOne(0) checks this without blocking.
			b.Hold.Reset();
			collection.ShutdownAsync();
			Assert.False(done.WaitOne(0));
			b.Hold.Set();
			Wait.For(done);
			Assert.True(b.IsShutdownCompleted);
			Assert.Empty(collection.GetCollection());
		}

		[Fact]
		public void RemovedItemsAreShutDown()
		{
			var collection = StartCollection();
			var items = new[] { new TestActor(), new TestActor(), new TestActor() };
			foreach (var item in items)
				Assert.True(collection.Add(item));

			Assert.True(collection.Remove(items[0]));
			// A second removal of the same item finds nothing and returns false.
			Assert.False(collection.Remove(items[0]));
			Assert.Equal(1, collection.RemoveWhere(x => x == items[2]));
			Assert.Equal(new[] { items[1] }, collection.GetCollection());
			// Removal shuts the items down, and TestActor's RequestShutdown sets Stop.
			Wait.For(items[0].Stop);
			Wait.For(items[2].Stop);
			Assert.False(items[1].IsShutdownInitiated);
		}

		[Fact]
		public void RefusedAndLateItemsAreDestroyed()
		{
			var collection = StartCollection();
			var done = Wait.OnShutdown(collection);
			var refused = new TestActor();
			collection.Accept = false;
			Assert.False(collection.Add(refused));
			// A refused item is destroyed inside Add, before Add returns.
			Assert.True(refused.Destroyed.WaitOne(0));

			collection.Accept = true;
			collection.ShutdownAsync();
			Wait.For(done);
			var late = new TestActor();
			Assert.False(collection.Add(late));
			Assert.True(late.Destroyed.WaitOne(0));
			Assert.Empty(refused.Log);
		}

		[Fact]
		public void ManagerStartsAndStopsInnerWorkersBeforeItsOwnCompletion()
		{
			var a = new TestActor();
			var b = new TestActor();
			var manager = new TestManager(a, b);
			var done = Wait.OnShutdown(manager);

			// Prepare and start are called separately, and both are expected to reach the inner
			// workers.
			Assert.True(manager.PrepareOrDestroy());
			Assert.True(manager.StartOrDestroy());
			Wait.For(a.Engaged);
			Wait.For(b.Engaged);

			b.Hold.Reset();
			manager.ShutdownAsync();
			Assert.False(done.WaitOne(0));
			b.Hold.Set();
			Wait.For(done);
			Assert.True(a.IsShutdownCompleted && b.IsShutdownCompleted);
		}
	}
}
