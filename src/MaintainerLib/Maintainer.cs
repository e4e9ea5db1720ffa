using System;
using System.Threading;

namespace Ixrodor
{
	/// <summary>
	/// 특정 주기로 AsyncWorker 객체 등을 관리하는 Actor 추상 클래스를 제공합니다.
	/// </summary>
	public abstract class Maintainer : Actor
	{
		private readonly EventWaitHandle signal = new AutoResetEvent(false);

		/// <summary>
		/// 하위 클래스에서 생성자를 사용할 수 있도록 기본 생성자를 제공하나, 쓰임새가 코드로 명시되어 있지 않습니다.
		/// </summary>
		protected Maintainer() { }

		/// <summary>
		/// (구현할 수 없습니다.)
		/// </summary>
		protected sealed override void RequestShutdown()
		{
			signal.Set();
		}

		/// <summary>
		/// (구현할 수 없습니다.)
		/// </summary>
		protected sealed override void DestroyImmediately()
		{
		}

		#region Send/Exec Task
		/// <summary>
		/// Maintain 메서드 처리를 요청합니다.
		/// </summary>
		public void RequestMaintaining()
		{
			signal.Set();
		}

		/// <summary>
		/// (구현할 수 없습니다.)
		/// 하위 클래스에서는 Maintain을 오버라이드하여 유지 작업을 구현할 수 있습니다.
		/// </summary>
		protected sealed override void Engage()
		{
			TimeSpan timeout = TimeSpan.FromSeconds(1);

			while (true)
			{
				// Wakes on timeout, RequestMaintaining or RequestShutdown. The shutdown check
				// follows every wake-up, so Maintain never runs once a request is seen.
				signal.WaitOne(timeout);

				if (IsShutdownInitiated)
				{
					ConfirmShutdown();
					break;
				}

				try
				{
					var t = Maintain();
					// A returned value is kept for all later waits until another is returned. For
					// example, returning 5 seconds once keeps a 5-second period from then on.
					if (t != null)
						timeout = t.Value;
				}
				catch (Exception ex1)
				{
					try
					{
						if (!ProcessMaintainerException(ex1))
							break;
					}
					catch (Exception ex2)
					{
						Console.WriteLine("{2}.ProcessMaintainerException Occurs An Exception: {0}\nOriginal Exception: {1}", ex2, ex1, WorkerName);
						break;
					}
				}
			}
		}

		/// <summary>
		/// 하위 클래스에서 유지 작업을 구현할 때 사용합니다.
		/// </summary>
		/// <returns>다음 작업까지 대기할 시간을 반환합니다. null을 반환하면 이전 대기 시간(처음에는 1초)을 유지합니다.</returns>
		protected abstract TimeSpan? Maintain();

		/// <summary>
		/// 하위 클래스에서 오버라이드하면 Maintain에서 발생한 예외를 처리할 수 있습니다.
		/// 이 메서드는 내부 예외가 발생하면 다시 실행되지 않습니다.
		/// </summary>
		/// <param name="ex">처리하고자 하는 예외.</param>
		/// <returns>true를 반환하면 계속 서비스를 진행하고, false를 반환하면 서비스를 중지합니다.</returns>
		protected virtual bool ProcessMaintainerException(Exception ex)
		{
			Console.WriteLine("{1}.Maintain Occured An Exception: {0}", ex, WorkerName);
			// The default logs the exception and keeps the loop running.
			return true;
		}
		#endregion
	}
}
