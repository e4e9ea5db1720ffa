using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace Ixrodor
{
	/// <summary>
	/// 소유한 IPC 대화 객체가 파기되었을 때 실행할 핸들러 형식을 지정합니다.
	/// </summary>
	/// <param name="sender">IPC 대화 객체</param>
	public delegate void AsyncShutdownHandler(AsyncWorker sender);

	/// <summary>
	/// 비동기 처리 유닛에 대한 추상 클래스를 제공합니다.
	/// </summary>
	public abstract class AsyncWorker
	{
		/// <summary>
		/// 잠긴 객체가 파기 완료되는 시점에 실행되는 핸들러입니다.
		/// </summary>
		public event AsyncShutdownHandler ShutdownCompleted
		{
			// Lock-free add: the loop retries whenever another thread changed the handler between
			// the read and the CompareExchange.
			add
			{
				var prevHandler = shutdownCompleted;
				AsyncShutdownHandler statedHandler;

				do
				{
					statedHandler = prevHandler;
					AsyncShutdownHandler combinedHandler = (AsyncShutdownHandler)Delegate.Combine(statedHandler, value);
					prevHandler = System.Threading.Interlocked.CompareExchange(ref shutdownCompleted, combinedHandler, statedHandler);
				}
				while (prevHandler != statedHandler);
			}
			remove
			{
				var prevHandler = shutdownCompleted;
				AsyncShutdownHandler statedHandler;

				do
				{
					statedHandler = prevHandler;
					AsyncShutdownHandler combinedHandler = (AsyncShutdownHandler)Delegate.Remove(statedHandler, value);
					prevHandler = System.Threading.Interlocked.CompareExchange(ref shutdownCompleted, combinedHandler, statedHandler);
				}
				while (prevHandler != statedHandler);
			}
		}

		/// <summary>
		/// 0 is running or not started, 1 is shutdown initiated, 2 is shutdown completed, 3 is
		/// destroyed. The Is properties compare against these values.
		/// </summary>
		private Int32 state = 0;
		/// <summary>
		/// Starts at 1 for this worker's own work, and Start adds one per inner worker. Reaching
		/// exactly 0 triggers completion.
		/// </summary>
		private Int32 shutdownwaits = 1;
		private List<AsyncWorker> subobjs = null;
		private AsyncShutdownHandler shutdownCompleted = null;
		/// <summary>
		/// Makes the completion block in DecrementTaskCount run at most once.
		/// </summary>
		private Int32 shutdownExecuted = 0;

		/// <summary>
		/// 이 메서드는 초기화 과정을 거치며 예외를 잡지 않습니다.
		/// 하위 클래스에서는 이 메서드를 오버라이드하여 초기화 작업을 실행할 수 있습니다.
		/// 호출측은 반드시 객체를 폐기해야 합니다.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected abstract void PrepareForOperation();
		/// <summary>
		/// 이 메서드는 작업을 시작하기 전에 소유 객체나 상위 객체에 의해 실행될 수 있습니다.
		/// 하위 클래스에서는 이 메서드를 오버라이드하여 PrepareForOperation에서 초기화한 메시지 핸들러를 중지시키고 예외를 잡지 않으며 정리 작업을 수행합니다.
		/// 이 메서드가 실행되었다면 호출측은 반드시 객체를 폐기해야 합니다.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected abstract void RollbackPreparation();
		/// <summary>
		/// 하위 클래스에서 작업을 시작하는 시점을 조작할 수 있습니다.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected abstract void StartAsyncOperation();
		/// <summary>
		/// 하위 클래스에서 중지 작업을 시작하는 시점을 조작할 수 있습니다.
		/// 호출측이 객체를 폐기시키는 시점은 CompleteShutdown을 통해 폐기할 수 있습니다.
		/// 실패할 경우 즉시 객체가 폐기됩니다.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected abstract bool InitiateShutdown();
		/// <summary>
		/// 하위 클래스에서 중지 작업이 끝난 시점을 조작할 수 있습니다.
		/// 이 메서드는 반드시 성공해야 합니다.
		/// 실패할 경우 정리 작업이 더 이상 실행되지 않고 즉시 객체가 폐기됩니다.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected abstract void CompleteShutdown();
		/// <summary>
		/// 이 메서드는 모든 하위 객체의 Destroy 메서드 및 호출측의 Destroy가 끝난 후 파기가 진행될 때 실행됩니다.
		/// 하위 클래스에서는 이 메서드를 오버라이드하여 완전한 비활성 상태로 만들어야 합니다.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected abstract void DestroyImmediately();

		/// <summary>
		/// 이 추상 클래스의 인스턴스는 기본 생성자의 역할을 수행하지만, 쓰임새가 코드로 명시되어 있지 않습니다.
		/// </summary>
		public AsyncWorker()
		{
			WorkerName = GetType().FullName;
		}

		/// <summary>
		/// 이름을 가져오거나 설정합니다.
		/// </summary>
		public string WorkerName { get; protected set; }

		/// <summary>
		/// 객체가 중지 절차를 시작했는지를 가져옵니다.
		/// </summary>
		public bool IsShutdownInitiated { get { return System.Threading.Thread.VolatileRead(ref state) >= 1; } }
		/// <summary>
		/// 객체가 중지 절차를 완료했는지를 가져옵니다.
		/// </summary>
		public bool IsShutdownCompleted { get { return System.Threading.Thread.VolatileRead(ref state) >= 2; } }
		/// <summary>
		/// 객체가 파기되었는지 가져옵니다.
		/// </summary>
		public bool IsDestroyed { get { return System.Threading.Thread.VolatileRead(ref state) >= 3; } }

		/// <summary>
		/// 하위 객체들을 포함하여 이 객체를 시작하기 전에 초기화합니다.
		/// 조상 객체는 이에 따라 준비 작업을 롤백해야 합니다.
		/// </summary>
		/// <returns>초기화의 성공 여부를 반환합니다. 실패할 경우 객체는 파기되어야 합니다.</returns>
		internal bool Prepare()
		{
			try
			{
				PrepareForOperation();
			}
			catch (Exception)
			{
				return false;
			}

			if (subobjs != null)
			{
				int i = 0;
				for (; i < subobjs.Count; i++)
				{
					if (!subobjs[i].Prepare())
						break;
				}

				if (i < subobjs.Count)
				{
					// Steps back past the child that failed, so only children whose Prepare
					// succeeded are rolled back, newest first.
					i--;

					for (; i >= 0; i--)
						subobjs[i].Abort(true, true);

					try
					{
						RollbackPreparation();
					}
					catch (Exception)
					{
					}

					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// 객체와 하위 객체들을 종료합니다.
		/// 이 메서드는 일단 시작한 객체에 대해 사용할 수 없습니다.
		/// 이 메서드는 항상 성공하며, 동기 실행을 보장하고, 한 번만 실행됩니다.
		/// </summary>
		public void Destroy()
		{
			// Exchanging to 3 makes Destroy run once even under concurrent calls. Children are
			// destroyed before DestroyImmediately.
			if (System.Threading.Interlocked.Exchange(ref state, 3) != 3)
			{
				if (subobjs != null)
				{
					foreach (var obj in subobjs)
						obj.Destroy();

					subobjs = null;
				}

				DestroyImmediately();
			}
		}

		/// <summary>
		/// 지정한 객체를 준비 전 상태로 되돌립니다.
		/// prepare 다음에 start가 실패할 시 이 함수를 호출하면 중첩된 null 체크를 연속으로 수행할 필요가 없어집니다.
		/// </summary>
		/// <param name="self">자신에 대한 롤백 실행 여부를 지정합니다.</param>
		/// <param name="children">하위 객체에 대한 롤백 전파 여부를 지정합니다.</param>
		void Abort(bool self, bool children)
		{
			if (self)
			{
				try
				{
					RollbackPreparation();
				}
				catch (Exception)
				{
				}
			}

			if (children && subobjs != null)
			{
				foreach (var obj in subobjs)
					obj.Abort(true, true);
			}
		}

		/// <summary>
		/// 이 객체를 포함하여 하위 객체 전부에 대한 비동기 작업을 시작합니다.
		/// StartAsyncOperation에서 발생한 예외는 객체를 파기한 후 다시 던져집니다.
		/// 조상 객체는 이에 따라 파기 작업을 해야 합니다.
		/// </summary>
		/// <returns>시작의 성공 여부를 반환합니다. 실패할 경우 객체는 파기되어야 합니다.</returns>
		internal bool Start()
		{
			// Counted before any inner worker starts, since each one's completion decrements this
			// counter.
			if (subobjs != null)
				System.Threading.Interlocked.Add(ref shutdownwaits, subobjs.Count);

			try
			{
				StartAsyncOperation();
			}
			catch (Exception)
			{
				// With the counter at 0, later decrements go negative and never hit exactly 0, so
				// CompleteShutdown and ShutdownCompleted never run for this worker.
				shutdownwaits = 0;
				Abort(false, true);
				Destroy();
				throw;
			}

			if (subobjs != null)
			{
				bool result = false;

				foreach (var obj in subobjs)
				{
					try
					{
						// A child returning false is shutting itself down and will still report
						// completion. A child that threw has destroyed itself without reporting,
						// so its share is dropped below.
						if (!obj.Start())
							result = true;

						continue;
					}
					catch (Exception)
					{
					}

					result = true;
					obj.Destroy();
					DecrementTaskCount();
				}

				// Any failed child shuts down the whole subtree, and Start reports failure.
				if (result)
				{
					ShutdownAsync();
					return false;
				}
			}

			try
			{
				OnStarted();
			}
			catch (Exception)
			{
			}

			return true;
		}

		/// <summary>
		/// 이 객체 및 하위에 대한 비동기 중지 작업을 요청합니다.
		/// 보호된 IsShutdownCompleted 속성이 true 로 바뀌었을 때 객체의 모든 작업이 비동기적으로 완료된 것입니다.
		/// 내부에서 예외는 발생하지 않습니다.
		/// </summary>
		public void ShutdownAsync()
		{
			// Only the first call from state 0 proceeds. Later calls, and calls after
			// InformShutdownCompletion, do nothing.
			if (System.Threading.Interlocked.CompareExchange(ref state, 1, 0) == 0)
			{
				bool result;
				
				try
				{
					result = InitiateShutdown();
				}
				catch (Exception)
				{
					result = false;
				}
				
				// False or an exception means nothing is left to wait for in this worker's own
				// part, so it is reported done now.
				if (!result)
				{
					InformShutdownCompletion();
				}

				if (subobjs != null)
				{
					foreach (var obj in subobjs)
					{
						if (!obj.IsDestroyed)
							obj.ShutdownAsync();
					}
				}
			}
		}

		/// <summary>
		/// 하위 객체들을 포함하여 이 객체를 시작하기 전에 초기화합니다.
		/// 실패할 경우 객체를 종료시킵니다.
		/// </summary>
		/// <returns>초기화의 성공 여부를 반환합니다. 실패헀을 경우 객체는 이미 파기되어있습니다.</returns>
		public bool PrepareOrDestroy()
		{
			if (Prepare())
				return true;

			Destroy();
			return false;
		}

		/// <summary>
		/// 이 객체를 포함하여 하위 객체 전부에 대한 비동기 작업을 시작합니다.
		/// 실패할 경우 객체를 파기합니다.
		/// </summary>
		/// <returns>시작의 성공 여부를 반환합니다. 실패헀을 경우 객체는 이미 파기되어있습니다.</returns>
		public bool StartOrDestroy()
		{
			if (Start())
				return true;

			Destroy();
			return false;
		}

		/// <summary>
		/// 하위 객체들을 포함하여 이 객체를 시작하기 전에 초기화하고 이 객체를 포함하여 하위 객체들 전부에 대한 비동기 작업을 시작합니다.
		/// 단, 메서드를 실행하여 성공하면 초기화하고 시작한 것으로 침묵되므로 취소하려면 상황에 따라 Abort, AbortAndDestroy, Destroy 메서드를 사용해야 합니다.
		/// </summary>
		/// <returns>초기화와 시작의 성공 여부를 반환합니다.</returns>
		public bool PrepareAndStartOrDestroy()
		{
			return PrepareOrDestroy() && StartOrDestroy();
		}

		/// <summary>
		/// 객체를 초기화하기 전이나 시작하기 전 상태로 되돌린 후 파기합니다.
		/// 이미 시작된 객체라면 작업의 중단이 보장되지 않습니다.
		/// </summary>
		public void AbortAndDestroy()
		{
			Abort(true, true);
			Destroy();
		}

		/// <summary>
		/// 비동기 작업을 수행하는 하위 클래스에서 작업이 완료될 때 현재 실행중인 스레드에서 이 메서드를 반드시 호출해 주어야 합니다.
		/// 비정상적인 경우 예외가 보고될 수 있으며, 이후 프로세스 도중 자원 해제 지연이나 교착상태에 빠질 수 있습니다.
		/// </summary>
		protected void InformShutdownCompletion()
		{
			// State 0 here means the work ended without a shutdown request. OnFinished runs only
			// in that case.
			if (System.Threading.Interlocked.CompareExchange(ref state, 1, 0) == 0)
			{
				try
				{
					OnFinished();
				}
				catch (Exception)
				{
				}
			}

			// Moving from 1 to 2 releases this worker's own share of the counter exactly once,
			// even if this method is called again.
			if (System.Threading.Interlocked.CompareExchange(ref state, 2, 1) == 1)
				DecrementTaskCount();
		}

		/// <summary>
		/// 이 객체가 파기될 때 IsShutdownCompleted, OnShutdownCompleted 등을 호출하기 전까지 대기하도록 하는 카운터를 1 증가시킵니다.
		/// </summary>
		protected void IncrementTaskCount()
		{
			System.Threading.Interlocked.Increment(ref shutdownwaits);
		}

		/// <summary>
		/// 이 객체가 파기될 때 IsShutdownCompleted, OnShutdownCompleted 등을 호출하기 전까지 대기하도록 하는 카운터를 1 감소시킵니다.
		/// </summary>
		protected void DecrementTaskCount()
		{
			// Only the step to exactly 0 triggers completion: CompleteShutdown, then the
			// ShutdownCompleted handlers, then Destroy. Their exceptions are swallowed.
			if (System.Threading.Interlocked.Decrement(ref shutdownwaits) == 0)
			{
				if (System.Threading.Interlocked.Exchange(ref shutdownExecuted, 1) != 0)
					return;

				try
				{
					CompleteShutdown();
				}
				catch (Exception)
				{
				}

				// Copied to a local so a concurrent unsubscribe cannot change it between the check
				// and the call.
				var handler = shutdownCompleted;
				if (handler != null)
				{
					try
					{
						handler(this);
					}
					catch (Exception)
					{
					}
				}

				Destroy();
			}
		}

		/// <summary>
		/// 이 객체에 종속된 하위 객체를 등록합니다.
		/// 잠금 구간에서 이 메서드를 호출하지 마십시오.
		/// </summary>
		/// <param name="obj">대화 객체를 지정합니다.</param>
		protected void RegisterInnerWorker(AsyncWorker obj)
		{
			if (obj == null)
				throw new ArgumentNullException();

			// Register before Start. Start adds subobjs.Count to the counter, and each child's
			// completion decrements it.
			lock (this)
			{
				if (subobjs == null)
					subobjs = new List<AsyncWorker>();

				subobjs.Add(obj);
				obj.ShutdownCompleted += obj_ShutdownCompleted;
			}
		}

		void obj_ShutdownCompleted(AsyncWorker sender)
		{
			DecrementTaskCount();
		}

		/// <summary>
		/// 객체의 IPC 대화를 성공적으로 시작한 후 처리가 완료되지 않고 종료되지 않은 시점에 실행됩니다.
		/// 하위 클래스에서 오버라이드하여 이 시점에서 실행할 초기화 후 작업을 정의할 수 있습니다.
		/// </summary>
		protected virtual void OnStarted()
		{
		}

		/// <summary>
		/// 하위 클래스에서 오버라이드하면 비동기 작업이 완료된 시점에서 실행할 정리 전 작업을 정의할 수 있습니다.
		/// </summary>
		protected virtual void OnFinished() { }

		/// <summary>
		/// 비동기 처리 단위를 구현하기위한 추상 클래스를 제공합니다.
		/// </summary>
		public abstract class Simple : AsyncWorker
		{
			/// <summary>
			/// (구현할 수 없습니다.)
			/// 구 버전과의 호환을 위해 override를 봉쇄합니다.
			/// </summary>
			protected sealed override void PrepareForOperation()
			{
			}

			/// <summary>
			/// (구현할 수 없습니다.)
			/// 구 버전과의 호환을 위해 override를 봉쇄합니다.
			/// </summary>
			protected sealed override void RollbackPreparation()
			{
			}
		}
	}
}
