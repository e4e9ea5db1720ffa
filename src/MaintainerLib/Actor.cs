using System;
using System.Threading;

namespace Ixrodor
{
	/// <summary>
	/// 별도의 스레드에서 실행되어 작업 내용을 수행하는 AsyncWorker 추상 클래스를 제공합니다.
	/// </summary>
	public abstract class Actor : AsyncWorker.Simple
	{
		/// <summary>
		/// Holds only the most recent failure. Each later failure in this class overwrites it.
		/// </summary>
		private volatile Exception lastException;

		/// <summary>
		/// 하위 클래스에서 스레드의 작업 내용을 구현합니다.
		/// </summary>
		protected abstract void Engage();

		/// <summary>
		/// 하위 클래스에서 작업 스레드에 중지를 요청하는 방법을 구현합니다.
		/// </summary>
		protected abstract void RequestShutdown();

		/// <summary>
		/// 하위 클래스에서 중재자 역할을 할 객체를 초기화합니다.
		/// </summary>
		protected Actor()
		{
			// The hash code is appended so that several instances of one type get distinct thread
			// names in the log.
			WorkerName = GetType().Name + "/" + GetHashCode();
		}

		/// <summary>
		/// (구현할 수 없습니다)
		/// </summary>
		protected override void StartAsyncOperation()
		{
			var thrd = new Thread(new ThreadStart(Undertake));
			thrd.Priority = GetInitialPriority();
			thrd.Start();
		}

		/// <summary>
		/// (구현할 수 없습니다)
		/// </summary>
		protected sealed override bool InitiateShutdown()
		{
			// Returning true defers completion: the base class waits until Undertake calls
			// InformShutdownCompletion on the worker thread.
			RequestShutdown();
			return true;
		}

		/// <summary>
		/// (구현할 수 없습니다)
		/// </summary>
		protected sealed override void CompleteShutdown()
		{
		}

		/// <summary>
		/// 하위 클래스에서 오버라이드하면 시작시 설정될 스레드의 초기 Priority를 결정할 수 있습니다.
		/// </summary>
		protected virtual ThreadPriority GetInitialPriority()
		{
			return ThreadPriority.Normal;
		}

		/// <summary>
		/// 스레드를 실행합니다.
		/// </summary>
		private void Undertake()
		{
			Thread.CurrentThread.Name = WorkerName;
			// This is a background thread, so a running Engage never keeps the process alive on
			// its own.
			Thread.CurrentThread.IsBackground = true;

			try
			{
				try
				{
					// If BeginProcessing returns false or throws, neither Engage nor
					// FinishProcessing runs, but the outer finally still reports completion.
					if (!BeginProcessing())
						return;
				}
				catch (Exception ex)
				{
					Console.WriteLine("{1}.BeginProcessing Occured An Exception: {0}", ex, WorkerName);
					lastException = ex;
					return;
				}

				try
				{
					Engage();
				}
				catch (Exception ex)
				{
					try
					{
						lastException = ex;
						ProcessException(ex);
					}
					catch (Exception ex2)
					{
						lastException = ex2;
						Console.WriteLine("{2}.ProcessException Occurs An Exception: {0}\nOriginal Exception: {1}", ex2, ex, WorkerName);
					}
				}
				finally
				{
					// FinishProcessing runs after Engage whether Engage returned or threw.
					try
					{
						FinishProcessing();
					}
					catch (Exception ex)
					{
						lastException = ex;
						Console.WriteLine("{1}.FinishProcessing Occured An Exception: {0}", ex, WorkerName);
					}
				}
			}
			finally
			{
				// This runs on every path out of this method. Without it the shutdown counter
				// never reaches zero and ShutdownCompleted never fires.
				InformShutdownCompletion();
			}
		}

		/// <summary>
		/// 하위 클래스에서 IPC 대화의 종료가 필요 없을 때 종료를 확정 짓는 함수를 호출함으로서 종료를 완료할 수 있습니다.
		/// </summary>
		protected void ConfirmShutdown()
		{
			// Exceptions from ShutdownProcessing are logged and stored, never passed to the
			// caller.
			try
			{
				ShutdownProcessing();
			}
			catch (Exception ex)
			{
				lastException = ex;
				Console.WriteLine("{1}.ShutdownProcessing Occurs An Exception: {0}", ex, WorkerName);
			}
		}

		/// <summary>
		/// 하위 클래스에서 오버라이드하면 작업 스레드가 Engage를 실행하기 전에 준비 작업을 수행할 수 있습니다.
		/// </summary>
		/// <returns>false를 반환하면 Engage를 실행하지 않고 종료합니다.</returns>
		protected virtual bool BeginProcessing()
		{
			return true;
		}

		/// <summary>
		/// 하위 클래스에서 오버라이드하면 Engage가 끝난 후 작업 스레드에서 정리 작업을 수행할 수 있습니다.
		/// </summary>
		protected virtual void FinishProcessing()
		{
		}

		/// <summary>
		/// 하위 클래스에서 오버라이드하면 ConfirmShutdown 호출 시 종료 작업을 수행할 수 있습니다.
		/// </summary>
		protected virtual void ShutdownProcessing()
		{
		}

		/// <summary>
		/// 하위 클래스에서 오버라이드하면 Engage에서 발생한 예외를 처리할 수 있습니다.
		/// </summary>
		/// <param name="ex">처리하고자 하는 예외.</param>
		protected virtual void ProcessException(Exception ex)
		{
			Console.WriteLine("{1}.Engage Occured An Exception: {0}", ex, WorkerName);
		}
	}
}
