/*
 * Shared test helpers: Wait blocks on events with a timeout and asserts they fired, Probe logs the
 * lifecycle steps of an AsyncWorker, and TestActor is an Actor driven by events a test sets. A
 * test subscribes with Wait.OnShutdown before starting a worker, so its completion is not missed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace Ixrodor.Tests
{
	/// <summary>
	/// 스레드 작업을 이벤트로 기다리는 도우미입니다.
	/// </summary>
	static class Wait
	{
		/// <summary>
		/// Long enough for thread work, while a hang fails the assertion instead of blocking the
		/// test run.
		/// </summary>
		public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

		public static ManualResetEvent OnShutdown(AsyncWorker worker)
		{
			var done = new ManualResetEvent(false);
			worker.ShutdownCompleted += delegate { done.Set(); };
			return done;
		}

		public static void For(WaitHandle handle)
		{
			Assert.True(handle.WaitOne(Timeout));
		}
	}

	/// <summary>
	/// 호출된 수명 주기 단계를 기록하는 AsyncWorker입니다.
	/// </summary>
	class Probe : AsyncWorker
	{
		public readonly List<string> Log = new List<string>();
		public bool FailPrepare;

		public Probe(params AsyncWorker[] inner)
		{
			foreach (var obj in inner)
				RegisterInnerWorker(obj);
		}

		void Record(string step)
		{
			// The lock keeps steps recorded from different threads from corrupting the list.
			lock (Log)
				Log.Add(step);
		}

		protected override void PrepareForOperation()
		{
			Record("prepare");
			if (FailPrepare)
				throw new InvalidOperationException("prepare");
		}

		protected override void RollbackPreparation() { Record("rollback"); }
		protected override void StartAsyncOperation() { Record("start"); }
		/// <summary>
		/// Returns false; LifecycleTests expect CompleteShutdown to follow within the same
		/// ShutdownAsync call.
		/// </summary>
		protected override bool InitiateShutdown() { Record("shutdown"); return false; }
		protected override void CompleteShutdown() { Record("complete"); }
		protected override void DestroyImmediately() { Record("destroy"); }
	}

	/// <summary>
	/// Stop이 설정될 때까지 Engage에서 기다리는 Actor입니다.
	/// Hold를 재설정하면 FinishProcessing에서 종료가 멈춥니다.
	/// </summary>
	class TestActor : Actor
	{
		public readonly ManualResetEvent Engaged = new ManualResetEvent(false);
		public readonly ManualResetEvent Stop = new ManualResetEvent(false);
		/// <summary>
		/// Starts set, so FinishProcessing passes at once unless a test resets it first.
		/// </summary>
		public readonly ManualResetEvent Hold = new ManualResetEvent(true);
		public readonly List<string> Log = new List<string>();
		public bool Begin = true;
		public Exception Failure;
		public string ThreadName;
		public readonly ManualResetEvent Destroyed = new ManualResetEvent(false);

		protected override bool BeginProcessing() { return Begin; }

		protected override void Engage()
		{
			ThreadName = Thread.CurrentThread.Name;
			Log.Add("engage");
			Engaged.Set();
			// Engaged is set before the throw, so a test can tell Engage was reached either way.
			if (Failure != null)
				throw Failure;
			Stop.WaitOne();
		}

		protected override void ProcessException(Exception ex)
		{
			Log.Add("exception: " + ex.Message);
		}

		protected override void FinishProcessing()
		{
			Log.Add("finish");
			Hold.WaitOne();
		}

		protected override void RequestShutdown() { Stop.Set(); }
		protected override void DestroyImmediately() { Destroyed.Set(); }
	}
}
