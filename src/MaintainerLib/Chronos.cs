using System.Threading;

namespace Ixrodor
{
	/// <summary>
	/// 작업 스레드의 대기와 깨우기에 쓰이는 신호 객체를 만드는 정적 클래스를 제공합니다.
	/// </summary>
	public static class Chronos
	{
		/// <summary>
		/// Set 한 번에 WaitOne 하나만을 깨우는 자동 재설정 신호를 새로 만듭니다.
		/// </summary>
		/// <param name="initialState">처음에 신호 상태로 만들지 여부를 지정합니다.</param>
		/// <returns>새 자동 재설정 EventWaitHandle을 반환합니다.</returns>
		public static EventWaitHandle CreateAutoResetEvent(bool initialState)
		{
			return new EventWaitHandle(initialState, EventResetMode.AutoReset);
		}
	}
}
