using System;
using System.Collections.Generic;

namespace Ixrodor
{
	/// <summary>
	/// 별도 쓰레드에서 소비자 역할을 수행하는 Actor 추상 클래스를 제공합니다.
	/// </summary>
	/// <typeparam name="T">소비할 객체의 형식을 지정합니다.</typeparam>
	public abstract class Consumer<T> : Actor where T : class
	{
		/// <summary>
		/// A null entry is the shutdown marker, which is why ProcessAsync rejects null tasks.
		/// </summary>
		private readonly Queue<T> queue = new Queue<T>();
		private readonly System.Threading.EventWaitHandle signal = new System.Threading.AutoResetEvent(false);

		/// <summary>
		/// 하위 클래스에서 큐에서 꺼낸 객체를 처리합니다.
		/// </summary>
		/// <param name="task">처리할 객체</param>
		protected abstract void ProcessTask(T task);

		/// <summary>
		/// 하위 클래스에서 생성자를 사용할 수 있도록 기본 생성자를 제공하나, 쓰임새가 코드로 명시되어 있지 않습니다.
		/// </summary>
		protected Consumer() { }

		/// <summary>
		/// (구현할 수 없습니다.)
		/// </summary>
		protected override void RequestShutdown()
		{
			// Enqueued after IsShutdownInitiated is already true, and under the same lock as
			// ProcessAsync, so no accepted task can land behind the marker.
			lock (queue)
				queue.Enqueue(default(T));

			signal.Set();
		}

		/// <summary>
		/// (구현할 수 없습니다.)
		/// </summary>
		protected sealed override void DestroyImmediately()
		{
			signal.Dispose();
		}

		#region Send/Exec Task
		/// <summary>
		/// 소비할 객체를 지정합니다.
		/// 하위 클래스에서는 ProcessTask 메서드를 오버라이드하여 객체를 처리할 수 있습니다.
		/// </summary>
		/// <param name="task">수행할 작업을 지정합니다.</param>
		public bool ProcessAsync(T task)
		{
			if (task == null)
				throw new ArgumentNullException("Task must be non-null object.");

			if (!FilterTask(task))
				return false;

			// Tasks refused after shutdown go to ProcessMissedTask. A FilterTask refusal or a
			// disposed signal returns false without calling it.
			lock (queue)
			{
				if (!IsShutdownInitiated)
				{
					try
					{
						signal.Set();
						queue.Enqueue(task);
						return true;
					}
					catch (ObjectDisposedException)
					{
						return false;
					}
				}
			}

			ProcessMissedTask(task);
			return false;
		}

		/// <summary>
		/// (구현할 수 없습니다.)
		/// </summary>
		protected sealed override void Engage()
		{
			while (true)
			{
				T task = null;
				// An AutoResetEvent can merge several Sets into one wake-up, so the inner loop
				// drains the queue until it is empty.
				signal.WaitOne();
				bool drained = false;

				while (true)
				{
					lock (queue)
					{
						if (queue.Count == 0)
						{
							drained = true;
							break;
						}

						task = queue.Dequeue();
					}

					// Reaching the marker ends Engage. Tasks queued before it have all been
					// processed by then.
					if (task == null)
					{
						ConfirmShutdown();
						return;
					}

					try
					{
						ProcessTask(task);
					}
					catch (Exception ex)
					{
						try
						{
							if (!ProcessConsumerException(task, ex))
								break;
						}
						catch (Exception ex2)
						{
							Console.WriteLine("{2}.ProcessConsumerException Occurs An Exception: {0}\nOriginal Exception: {1}", ex2, ex, WorkerName);
							break;
						}
					}
				}

				// drained is false only when an exception handler stopped the loop, and then
				// Engage ends.
				if (!drained)
					break;
			}
		}

		/// <summary>
		/// 객체가 큐에 추가되기 전에 선별 작업을 수행합니다. false 반환시 객체는 폐기처분됩니다.
		/// </summary>
		/// <param name="task">유규할 객체</param>
		/// <returns>큐에 객체 추가 여부를 반환합니다.</returns>
		protected virtual bool FilterTask(T task) { return true; }

		/// <summary>
		/// 객체가 큐잉 되었으나 소비되기 전에 특정한 이유로 소비할 수 없어 폐기해야 할 경우 실행하는 메서드입니다.
		/// </summary>
		/// <param name="task">폐기될 객체</param>
		protected virtual void ProcessMissedTask(T task) { }

		/// <summary>
		/// 하위 클래스에서 오버라이드하면 ProcessTask에서 발생한 예외를 처리할 수 있습니다.
		/// 이 메서드는 내부 예외가 발생하면 다시 실행되지 않습니다.
		/// </summary>
		/// <param name="task">처리 중 예외가 발생한 객체</param>
		/// <param name="ex">처리하고자 하는 예외.</param>
		/// <returns>true를 반환하면 계속 서비스를 진행하고, false를 반환하면 서비스를 중지합니다.</returns>
		protected virtual bool ProcessConsumerException(T task, Exception ex)
		{
			String desc;
			if (task == null)
				desc = "(null)";
			else
				try { desc = task.ToString(); }
				catch { desc = "(exception)"; }

			Console.WriteLine("{2}.ProcessTask Occured An Exception:\nTask: {0}\nException: {1}", desc, ex, WorkerName);

			// The default stops the consumer on the first failed task.
			return false;
		}
		#endregion
	}
}
