using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Ixrodor
{
	/// <summary>
	/// 쓰레드에 안전한 리스트를 제공합니다.
	/// </summary>
	/// <typeparam name="T">객체의 형식을 지정합니다.</typeparam>
	public sealed class ShadowList<T> where T : class
	{
		private readonly List<T> master = new List<T>();
		/// <summary>
		/// Copy-on-write: every change builds a new array under the lock, so readers get a
		/// consistent snapshot without locking.
		/// </summary>
		private volatile T[] shadow = new T[0];
		/// <summary>
		/// Read and written only under the lock. Only Add checks it, so Remove and Clear still work
		/// after CompleteAdding.
		/// </summary>
		private bool completed = false;

		/// <summary>
		/// 리스트를 보호하기 위해 Monitor.Enter를 수행할 객체를 반환합니다.
		/// </summary>
		/// <remarks>
		/// 내부적으로 리스트가 Monitor로 보호됩니다.
		/// 리스트 조작 작업을 대행할 클래스에서 리스트의 SyncRoot를 조작하기 위해 Monitor.Enter를 수행하지 마십시오.
		/// 불필요한 잠금이 발생하여 교착 상태에 빠질 수 있습니다.
		/// </remarks>
		/// <example>
		/// 잘못된 사용법: ShadowList&lt;O&gt; s; lock(s.SyncRoot) s.Add(o);
		/// 옳바른 사용법: ShadowList&lt;O&gt; s; lock(s.SyncRoot) { if (s.Completed) return; else s.Add(o); }
		/// </example>
		public object SyncRoot { get { return master; } }

		/// <summary>
		/// 리스트의 변하지 않는 모사본을 반환합니다.
		/// </summary>
		/// <returns>수정이 가능한 변하지 않는 새 리스트</returns>
		public T[] GetShadowList()
		{
			// The same array goes to every caller until the next change, so callers must not write
			// into it.
			return shadow;
		}

		/// <summary>
		/// 리스트의 변하지 않는 모사본을 반환하고 마스터 리스트를 초기화합니다.
		/// </summary>
		/// <returns>수정이 가능한 변하지 않는 새 리스트</returns>
		public T[] PurseList()
		{
			lock (master)
			{
				var result = shadow;
				master.Clear();
				shadow = new T[0];
				return result;
			}
		}

		/// <summary>
		/// 저장된 모든 객체를 지웁니다.
		/// </summary>
		public void Clear()
		{
			lock (master)
			{
				master.Clear();
				shadow = new T[0];
			}
		}

		/// <summary>
		/// 더 이상 객체를 추가할 수 없도록 합니다.
		/// 이 함수를 호출한 후 Add 메서드를 호출하면 false가 반환됩니다.
		/// </summary>
		public void CompleteAdding()
		{
			lock (master)
				completed = true;
		}

		/// <summary>
		/// 리스트에 객체를 추가합니다.
		/// </summary>
		/// <param name="item">추가할 객체</param>
		/// <returns>추가되었으면 true, 더 이상 추가할 수 없으면 false</returns>
		public bool Add(T item)
		{
			lock (master)
			{
				if (completed)
					return false;

				master.Add(item);
				// Each add copies the whole list, so adding n items costs O(n²) element copies in
				// total. Duplicates are kept.
				shadow = master.ToArray();
				return true;
			}
		}

		/// <summary>
		/// 리스트에서 객체를 삭제합니다.
		/// </summary>
		/// <param name="item">삭제할 객체</param>
		/// <returns>삭제되었으면 true, 또는 false</returns>
		public bool Remove(T item)
		{
			lock (master)
			{
				// Removes only the first equal entry. The snapshot is rebuilt even when nothing
				// was removed.
				var result = master.Remove(item);
				shadow = master.ToArray();
				return result;
			}
		}

		/// <summary>
		/// 보호된 영역의 리스트에서 선택한 데이터로 선택적으로 새 리스트를 만듭니다.
		/// </summary>
		/// <typeparam name="TResult">결과 리스트의 형식을 지정합니다.</typeparam>
		/// <param name="selector">변환에 사용되는 메서드를 지정합니다.</param>
		/// <returns>TResult 형식의 배열을 반환합니다.</returns>
		public TResult[] ToArrayLocked<TResult>(Func<T, TResult> selector)
		{
			// The selector runs under the lock, so it must not wait on another thread that needs
			// this list.
			lock (master)
				return master.Select(selector).ToArray();
		}
	}
}
