/*
 * Tests FileLogger. Log creates missing folders and appends one time-stamped line per message. A
 * log past 50 MiB is moved to a .bak file, replacing any old one, before the new line is written.
 */
using System;
using System.IO;
using Xunit;

namespace AddinInstaller.Tests
{
	public class FileLoggerTests : IDisposable
	{
		private readonly string dir = Path.Combine(Path.GetTempPath(), "AddinLog" + Guid.NewGuid().ToString("N"));

		public void Dispose()
		{
			// Each test instance gets its own Guid-named folder, deleted recursively here.
			Directory.Delete(dir, true);
		}

		[Fact]
		public void LogAppendsTimeStampedMessages()
		{
			string file = Path.Combine(dir, "new", "a.log");
			var logger = new FileLogger(file);

			logger.Log("first");
			logger.Log("second");

			string[] lines = File.ReadAllLines(file);
			Assert.Equal(2, lines.Length);
			// The date and time run to milliseconds, followed by one space-free token and then the
			// message.
			Assert.Matches(@"^\d{4}-\d\d-\d\d-\d\d:\d\d:\d\d\.\d{3} \S+ first$", lines[0]);
			Assert.EndsWith(" second", lines[1]);
		}

		[Fact]
		public void LogOver50MiBIsMovedToBakReplacingOldBak()
		{
			Directory.CreateDirectory(dir);
			string file = Path.Combine(dir, "a.log");
			string bak = Path.Combine(dir, "a.bak");
			File.WriteAllText(bak, "old");
			using (var stream = new FileStream(file, FileMode.Create))
			{
				// One byte past 50 MiB, so 52,428,801 bytes, which is enough to force the move to
				// .bak.
				stream.SetLength(50 * 1024 * 1024 + 1);
			}

			new FileLogger(file).Log("fresh");

			Assert.Equal(50 * 1024 * 1024 + 1, new FileInfo(bak).Length);
			Assert.EndsWith(" fresh", File.ReadAllText(file).TrimEnd());
		}
	}
}
