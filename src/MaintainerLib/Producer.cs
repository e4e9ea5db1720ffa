using System;
using System.Diagnostics.CodeAnalysis;

namespace Ixrodor
{
	/// <summary>
	/// 별도 쓰레드에서 생산자 역할을 수행하는 Actor 추상 클래스를 제공합니다.
	/// </summary>
	/// <typeparam name="T">생산 및 분배할 패킷의 형식을 지정합니다.</typeparam>
	public abstract class Producer<T> : Actor where T : class
	{
		/// <summary>
		/// 하위 클래스에서 오버라이드하여 생산 작업을 실행할 수 있습니다.
		/// 기본형을 유지하며 예외를 발생시키면 작업을 중지합니다.
		/// 이 예외가 발생할 경우 이 메서드는 다시 실행되지 않습니다.
		/// </summary>
		/// <returns>넘겨줄 객체를 반환합니다.</returns>
		protected abstract T RetrievePacket();

		/// <summary>
		/// 하위 클래스에서 오버라이드하여 소비 작업을 실행할 수 있습니다.
		/// 예외를 발생시키면 지정된 예외 처리 오버라이드 메서드를 호출합니다.
		/// </summary>
		/// <param name="packet">소비할 객체를 지정합니다.</param>
		protected abstract void DispatchPacket(T packet);

		/// <summary>
		/// 하위 클래스에서 생성자를 사용할 수 있도록 기본 생성자를 제공하나, 쓰임새가 코드로 명시되어 있지 않습니다.
		/// </summary>
		protected Producer() { }

		#region SendTask & Execute
		/// <summary>
		/// (구현할 수 없습니다.)
		/// 하위 클래스에서는 RetrievePacket을 오버라이드하십시오.
		/// </summary>
		protected sealed override void Engage()
		{
			while (true)
			{
				T tsk = null;
				try
				{
					tsk = RetrievePacket();
					// A null packet ends Engage normally, as does a handler returning false.
					if (tsk == null)
						return;
				}
				catch (Exception ex1)
				{
					try
					{
						// True retries RetrievePacket at once, with no delay. The failed call
						// yields no packet to dispatch.
						if (!ProcessProducerException(ex1))
							break;
						else
							continue;
					}
					catch (Exception ex2)
					{
						// An exception from the handler itself always stops the loop.
						Console.WriteLine("{2}.ProcessProducerException Occurs An Exception: {0}\nOriginal Exception: {1}", ex2, ex1, WorkerName);
						break;
					}
				}

				try
				{
					DispatchPacket(tsk);
				}
				catch (Exception ex1)
				{
					try
					{
						// Dispatch failures are handled per packet. By default the loop continues
						// with the next packet.
						if (!ProcessProducerException(tsk, ex1))
							break;
					}
					catch (Exception ex2)
					{
						Console.WriteLine("{2}.ProcessProducerException Occurs An Exception: {0}\nOriginal Exception: {1}", ex2, ex1, WorkerName);
						break;
					}
				}
			}
		}

		/// <summary>
		/// 하위 클래스에서 오버라이드하면 RetrievePacket에서 발생한 예외를 처리할 수 있습니다.
		/// 이 메서드는 내부 예외가 발생하면 다시 실행되지 않습니다.
		/// </summary>
		/// <param name="ex">처리하고자 하는 예외.</param>
		/// <returns>true를 반환하면 계속 서비스를 진행하고, false를 반환하면 서비스를 중지합니다.</returns>
		protected virtual bool ProcessProducerException(Exception ex)
		{
			Console.WriteLine("{1}.RetrievePacket Occured An Exception: {0}", ex, WorkerName);
			return true;
		}

		/// <summary>
		/// 하위 클래스에서 오버라이드하면 DispatchPacket에서 발생한 예외를 처리할 수 있습니다.
		/// 이 메서드는 내부 예외가 발생하면 다시 실행되지 않습니다.
		/// </summary>
		/// <param name="task">처리 중 예외가 발생한 객체</param>
		/// <param name="ex">처리하고자 하는 예외.</param>
		/// <returns>true를 반환하면 계속 서비스를 진행하고, false를 반환하면 서비스를 중지합니다.</returns>
		protected virtual bool ProcessProducerException(T task, Exception ex)
		{
			String desc;
			if (task == null)
				desc = "(null)";
			else
				try { desc = task.ToString(); }
				catch { desc = "(exception)"; }

			Console.WriteLine("{2}.DispatchPacket Occured An Exception:\nTask: {0}\nException: {1}", desc, ex, WorkerName);

			return true;
		}
		#endregion
	}
}
