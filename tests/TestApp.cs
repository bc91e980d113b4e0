using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Translumo.App;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GamersTranslate.Tests
{
    /// <summary>
    /// The program's object graph as the start builds it, with its own per-user data folder and
    /// the console output kept for reading.
    /// </summary>
    public sealed class TestApp : IDisposable
    {
        public OutputLog Output { get; } = new OutputLog();
        public GamersTranslateApp App { get; private set; }

        public static async Task<TestApp> CreateAsync()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("gt-data").FullName);
            var testApp = new TestApp();
            testApp.App = await GamersTranslateApp.CreateAsync(testApp.Output);
            return testApp;
        }

        public Task<bool> RunAsync(string command) => App.ExecuteAsync(command);

        public void Dispose() => App.Dispose();
    }

    public sealed class OutputLog : TextWriter
    {
        private readonly StringBuilder _text = new StringBuilder();

        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value)
        {
            lock (_text)
            {
                _text.Append(value);
            }
        }

        public override string ToString()
        {
            lock (_text)
            {
                return _text.ToString();
            }
        }

        /// <summary>
        /// Waits until the output holds the text; fails the test when it doesn't within the time.
        /// </summary>
        public async Task WaitForAsync(string text, int timeoutMs = 15000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!ToString().Contains(text))
            {
                Assert.True(DateTime.UtcNow < deadline, $"Output never held '{text}':\n{this}");
                await Task.Delay(50);
            }
        }
    }
}
