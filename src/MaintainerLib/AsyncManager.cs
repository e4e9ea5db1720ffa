namespace Ixrodor
{
	/// <summary>
	/// 하위 AsyncWorker들을 관리하는 AsyncWorker 추상 클래스를 제공합니다.
	/// </summary>
	public abstract class AsyncManager : AsyncWorker
	{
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
			// Returning false reports this worker's own part as done at once. Shutdown then waits
			// only on registered inner workers.
			return false;
		}

		/// <summary>
		/// (구현할 수 없습니다)
		/// </summary>
		protected sealed override void CompleteShutdown()
		{
		}
	}
}
