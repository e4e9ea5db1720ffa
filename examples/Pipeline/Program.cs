/*
 * Reads standard input on a producer and prints each line, numbered from 1, on a consumer. Main
 * hooks both completion events before starting anything. The reader's end then shuts the printer
 * down, and the printer's completion lets Main return 0; a failed start returns 1.
 */
using System;
using System.Threading;

namespace Ixrodor.Examples
{
	/// <summary>
	/// 받은 줄에 1부터 번호를 붙여 출력하는 소비자입니다.
	/// </summary>
	class LinePrinter : Consumer<string>
	{
		/// <summary>
		/// Changed only in ProcessTask; starting at 0 makes the first line print as 1.
		/// </summary>
		private int number = 0;

		protected override void ProcessTask(string task)
		{
			number++;
			Console.WriteLine("{0}: {1}", number, task);
		}
	}

	/// <summary>
	/// 표준 입력에서 한 줄씩 읽어 소비자에게 넘기는 생산자입니다. 입력이 끝나면 스스로 종료됩니다.
	/// </summary>
	class LineReader : Producer<string>
	{
		private readonly Consumer<string> consumer;

		public LineReader(Consumer<string> consumer)
		{
			this.consumer = consumer;
		}

		protected override string RetrievePacket()
		{
			// Console.In.ReadLine returns null at end of input, which ends the reader.
			return Console.In.ReadLine();
		}

		protected override void DispatchPacket(string packet)
		{
			consumer.ProcessAsync(packet);
		}

		protected override void RequestShutdown()
		{
		}

		protected override void DestroyImmediately()
		{
		}
	}

	static class Program
	{
		static int Main()
		{
			var printer = new LinePrinter();
			var reader = new LineReader(printer);
			var printed = new ManualResetEvent(false);

			printer.ShutdownCompleted += delegate { printed.Set(); };
			reader.ShutdownCompleted += delegate { printer.ShutdownAsync(); };

			if (!printer.PrepareAndStartOrDestroy() || !reader.PrepareAndStartOrDestroy())
				return 1;

			printed.WaitOne();
			return 0;
		}
	}
}
