/*
 * Tests ShadowList snapshots, projection, emptying, and refused adds after CompleteAdding.
 */
using Xunit;

namespace Ixrodor.Tests
{
	public class ShadowListTests
	{
		[Fact]
		public void SnapshotFollowsAddRemovePurseAndClear()
		{
			var list = new ShadowList<string>();
			Assert.True(list.Add("a"));
			Assert.True(list.Add("b"));
			var before = list.GetShadowList();

			Assert.True(list.Remove("a"));
			Assert.Equal(new[] { "b" }, list.GetShadowList());
			// A snapshot taken earlier is not changed by the later Remove.
			Assert.Equal(new[] { "a", "b" }, before);
			Assert.Equal(new[] { "B" }, list.ToArrayLocked(x => x.ToUpper()));

			// PurseList returns the remaining items and leaves the list empty.
			Assert.Equal(new[] { "b" }, list.PurseList());
			Assert.Empty(list.GetShadowList());
			Assert.Empty(list.ToArrayLocked(x => x));

			list.Add("c");
			list.Clear();
			Assert.Empty(list.GetShadowList());
			Assert.Empty(list.ToArrayLocked(x => x));
		}

		[Fact]
		public void AddAfterCompleteAddingReturnsFalse()
		{
			var list = new ShadowList<string>();
			list.CompleteAdding();

			// Once adding is completed, Add returns false and stores nothing.
			Assert.False(list.Add("a"));
			Assert.Empty(list.GetShadowList());
		}
	}
}
