using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrodor
{
	/// <summary>
	/// 여러 하위 AsyncWorker들이 붙는 AsyncWorker 추상 클래스를 제공합니다.
	/// </summary>
	/// <typeparam name="T">하위 AsyncWorker의 형식을 지정합니다.</typeparam>
	public abstract class AsyncCollection<T> : AsyncWorker where T : AsyncWorker
	{
		private readonly ShadowList<T> list = new ShadowList<T>();

		/// <summary>
		/// (구현할 수 없습니다.)
		/// </summary>
		protected sealed override void PrepareForOperation()
		{
		}

		/// <summary>
		/// (구현할 수 없습니다.)
		/// </summary>
		protected sealed override void RollbackPreparation()
		{
		}

		/// <summary>
		/// (구현할 수 없습니다.)
		/// </summary>
		protected sealed override void StartAsyncOperation()
		{
		}

		/// <summary>
		/// (구현할 수 없습니다)
		/// </summary>
		protected sealed override bool InitiateShutdown()
		{
			// The list is closed first so no item can be added after the snapshot below is taken,
			// and every item receives ShutdownAsync.
			list.CompleteAdding();

			var col = list.GetShadowList();
			foreach (var item in col)
				item.ShutdownAsync();

			// Returning false makes the base class report this worker's own part as done at once.
			// It still waits for each item's share of the task count.
			return false;
		}

		/// <summary>
		/// (구현할 수 없습니다)
		/// </summary>
		protected sealed override void CompleteShutdown()
		{
		}

		/// <summary>
		/// (구현할 수 없습니다)
		/// </summary>
		protected override void DestroyImmediately()
		{
			list.Clear();
		}

		#region Item Operations
		/// <summary>
		/// 객체 리스트를 배열 형태로 반환합니다.
		/// </summary>
		/// <returns>T형식의 배열을 반환합니다.</returns>
		public T[] GetCollection()
		{
			return list.GetShadowList();
		}

		/// <summary>
		/// The selector runs while the list is locked.
		/// </summary>
		public TElement[] ToArrayLocked<TElement>(Func<T, TElement> selector)
		{
			return list.ToArrayLocked(selector);
		}

		/// <summary>
		/// 지정된 객체를 추가하고 시작합니다.
		/// 처리 도중 문제가 발생할 경우 객체를 정리하고 false를 반환합니다.
		/// 한 번 추가된 객체는 시작된 것으로 간주됩니다.
		/// 동의 없이 객체를 시작하지 마십시오.
		/// </summary>
		/// <param name="item">AsyncWorker 객체를 지정합니다.</param>
		/// <returns>성공여부를 반환합니다.</returns>
		protected bool PrepareAndAddItem(T item)
		{
			// Prepare runs outside the lock. An item that fails it is already destroyed.
			if (!item.PrepareOrDestroy())
				return false;

			// Holding SyncRoot makes the check, add and start one step with respect to
			// CompleteAdding and to other adds.
			lock (list.SyncRoot)
			{
				if (!CheckToAdd(item))
				{
					item.AbortAndDestroy();
					return false;
				}

				if (!list.Add(item))
				{
					item.AbortAndDestroy();
					return false;
				}

				// The count is raised before subscribing and starting, so an item that completes
				// during StartOrDestroy decrements a count that already includes it.
				IncrementTaskCount();
				item.ShutdownCompleted += item_ShutdownCompleted;

				// On failure the item is already destroyed, so only the subscription, the list
				// entry and the count are undone here.
				if (!item.StartOrDestroy())
				{
					item.ShutdownCompleted -= item_ShutdownCompleted;
					list.Remove(item);
					DecrementTaskCount();
					return false;
				}
			}

			// Once started, the item stays registered. A failing OnItemRegistered only asks it to
			// shut down, and true is still returned.
			try
			{
				OnItemRegistered(item);
			}
			catch (Exception)
			{
				item.ShutdownAsync();
			}
			return true;
		}

		/// <summary>
		/// 지정된 객체를 삭제합니다. 삭제되기 전까지 자동으로 종료됩니다.
		/// </summary>
		/// <param name="item">삭제할 객체.</param>
		/// <returns>삭제되었으면 true, 또는 false.</returns>
		protected bool RemoveAndShutdownItem(T item)
		{
			if (item == null)
				throw new ArgumentNullException();

			// Returns false when the item is not in the list. In that case neither
			// OnItemUnregistered nor ShutdownAsync runs.
			if (!list.Remove(item))
				return false;

			OnItemUnregistered(item);
			item.ShutdownAsync();
			return true;
		}

		/// <summary>
		/// 지정된 조건에 맞는 객체들을 삭제합니다.
		/// </summary>
		/// <param name="predicater">삭제할 객체를 고르는 조건.</param>
		/// <returns>조건에 맞은 객체의 수.</returns>
		protected int RemoveAndShutdownItems(Func<T, bool> predicater)
		{
			int count = 0;

			// This iterates a snapshot, so removals inside the loop do not disturb the
			// enumeration. Remove re-enters the same lock.
			lock (list.SyncRoot)
			{
				var col = list.GetShadowList();
				foreach (var item in col.Where(predicater))
				{
					RemoveAndShutdownItem(item);
					// Every match is counted, even one that another thread removed first.
					count++;
				}
			}

			return count;
		}

		void item_ShutdownCompleted(AsyncWorker sender)
		{
			var item = (T)sender;
			item.ShutdownCompleted -= item_ShutdownCompleted;
			OnItemShutdownCompleted(item);
			// If the item was already removed, this does nothing more. The decrement below always
			// balances the IncrementTaskCount in PrepareAndAddItem.
			RemoveAndShutdownItem(item);
			DecrementTaskCount();
		}

		/// <summary>
		/// 객체를 추가하기 전에 조사합니다. false를 반환하는 경우 객체는 추가되지 않습니다.
		/// </summary>
		protected virtual bool CheckToAdd(T item) { return true; }

		/// <summary>
		/// 객체가 추가된 후 실행되는 메서드입니다.
		/// </summary>
		/// <param name="item">추가된 객체.</param>
		protected virtual void OnItemRegistered(T item) { }

		/// <summary>
		/// 객체가 제거된 후 실행되는 메서드입니다.
		/// </summary>
		/// <param name="item">제거된 객체.</param>
		protected virtual void OnItemUnregistered(T item) { }

		/// <summary>
		/// 객체의 중지가 완료되었을 때 실행되는 메서드입니다.
		/// 이 메서드가 끝나면 객체는 리스트에서 제거됩니다.
		/// </summary>
		/// <param name="item">중지가 완료된 객체.</param>
		protected virtual void OnItemShutdownCompleted(T item) { }
		#endregion
	}
}
