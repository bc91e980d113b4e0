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
            StandIns.UseBrowser(StandIns.StubsFolder);
            Environment.SetEnvironmentVariable("STANDIN_SPEAKERS_WAV", null);
            Environment.SetEnvironmentVariable("STANDIN_MICROPHONE_WAV", null);
            var testApp = new TestApp();
            testApp.App = await GamersTranslateApp.CreateAsync(testApp.Output);
            return testApp;
        }

        public Task<bool> RunAsync(string command) => App.ExecuteAsync(command);

        public string InstallId => App.FennovexSession.InstallId;

        /// <summary>
        /// File recording what espeak-ng was asked to speak.
        /// </summary>
        public string Spoken { get; set; }

        /// <summary>
        /// Connects through the browser stand-in and, when asked, gives the account time with the
        /// stand-in's test-only call.
        /// </summary>
        public async Task ConnectAsync(long seconds = 0, int afkIdlePauseSeconds = 300)
        {
            StandIns.Fennovex.SetAccount(InstallId, "active", afkIdlePauseSeconds);
            StandIns.Fennovex.AddTime(InstallId, seconds);
            await RunAsync("connect");
            Assert.True(App.FennovexSession.IsConnected, Output.ToString());
        }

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
