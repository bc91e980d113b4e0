/*
 * Builds the console app's services once and turns typed command lines into calls on them. The
 * private constructor wires one language service and three configuration objects into the
 * processing service, with all console output going through a single synchronized writer.
 * CreateAsync then initializes the Fennovex session, so it is the way to get an instance. RunAsync
 * reads lines and hands each to ExecuteAsync, which dispatches on the first word, turns any
 * exception into an error line and returns false only for quit. A blocked-translation event from
 * the session reprints the account, and Dispose unhooks that handler before disposing what the
 * constructor built.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Translumo.Infrastructure.Fennovex;
using Translumo.Infrastructure.Language;
using Translumo.Processing;
using Translumo.Processing.Audio;
using Translumo.Processing.Configuration;
using Translumo.TTS;
using Translumo.Translation.Configuration;

namespace Translumo.App
{
    /// <summary>
    /// The program's object graph, built once, and the typed commands that reach its jobs. The
    /// console start and the tests both build it here.
    /// </summary>
    public sealed class GamersTranslateApp : IDisposable
    {
        /// <summary>
        /// Printed when the loop starts, for an unknown command, and for a set that fails, because
        /// a failed when clause falls through to default.
        /// </summary>
        private const string Usage = "Commands: connect | cancel | account | signout | buy | dashboard | devices | product | download | start | stop | reset | once | set <Setting> <Value> | level | transcribe <wav file> | quit";

        private readonly TextWriter _output;
        private readonly ILoggerFactory _loggerFactory;
        private readonly object[] _configurations;
        private readonly GameAudioTranscriber _transcriber;

        private GamersTranslateApp(TextWriter output)
        {
            // Synchronized because connect keeps running, and printing, while later commands are
            // read and executed, so more than one command can write at the same time.
            _output = TextWriter.Synchronized(output);
            // The threshold sends every log level to standard error, so log lines stay apart from
            // command output written to standard output.
            _loggerFactory = LoggerFactory.Create(builder => builder.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace));
            LanguageService = new LanguageService();
            TranslationConfiguration = new TranslationConfiguration();
            TextProcessingConfiguration = new TextProcessingConfiguration();
            TtsConfiguration = new TtsConfiguration();
            FennovexSession = new FennovexSessionService(_loggerFactory.CreateLogger<FennovexSessionService>());
            ProcessingService = new TranslationProcessingService(
                new ConsoleChatTextMediator(_output),
                new TtsFactory(LanguageService),
                TtsConfiguration,
                TranslationConfiguration,
                TextProcessingConfiguration,
                LanguageService,
                FennovexSession,
                _loggerFactory.CreateLogger<TranslationProcessingService>());
            _transcriber = new GameAudioTranscriber(_loggerFactory.CreateLogger<GameAudioTranscriber>());
            // This array fixes the order TrySet searches: a property name found in
            // TranslationConfiguration is set there, even if a later configuration has the same
            // name.
            _configurations = new object[] { TranslationConfiguration, TextProcessingConfiguration, TtsConfiguration };
            // Removed again in Dispose.
            FennovexSession.TranslationBlocked += OnTranslationBlocked;
        }

        public LanguageService LanguageService { get; }
        public TranslationConfiguration TranslationConfiguration { get; }
        public TextProcessingConfiguration TextProcessingConfiguration { get; }
        public TtsConfiguration TtsConfiguration { get; }
        public FennovexSessionService FennovexSession { get; }
        public TranslationProcessingService ProcessingService { get; }

        /// <summary>
        /// Only this factory initializes the session, so an app obtained here is ready for
        /// commands.
        /// </summary>
        public static async Task<GamersTranslateApp> CreateAsync(TextWriter output)
        {
            var app = new GamersTranslateApp(output);
            await app.FennovexSession.InitializeAsync();
            return app;
        }

        /// <summary>
        /// Reads commands until quit or the end of input. A browser sign-in runs on while the next
        /// commands are read, so that it can be cancelled; it is cancelled at the end.
        /// </summary>
        public async Task RunAsync(TextReader input)
        {
            _output.WriteLine(Usage);
            // Starts completed so the final await does nothing when connect was never typed; a
            // later connect replaces an earlier one here.
            Task connecting = Task.CompletedTask;
            string line;
            while ((line = await input.ReadLineAsync()) != null)
            {
                // The command starts running at once; connect is kept rather than awaited, so
                // cancel and other commands can be typed during the browser sign-in.
                var command = ExecuteAsync(line);
                if (string.Equals(line.Trim(), "connect", StringComparison.OrdinalIgnoreCase))
                {
                    connecting = command;
                }
                else if (!await command)
                {
                    // Quit ends the loop, as does the end of input, when ReadLineAsync returns
                    // null.
                    break;
                }
            }

            // Any sign-in still running is cancelled, then awaited so it has finished before the
            // caller disposes the app; ExecuteAsync catches its own exceptions, so this await does
            // not throw.
            FennovexSession.CancelConnect();
            await connecting;
        }

        /// <summary>
        /// Runs one command; returns false for quit.
        /// </summary>
        public async Task<bool> ExecuteAsync(string line)
        {
            // At most three parts: the command, a setting name and the rest, so a set value may
            // hold spaces; e.g. "set TargetProcessName My Game" gives ["set", "TargetProcessName",
            // "My Game"].
            var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (words.Length == 0)
            {
                // A blank line does nothing and keeps the loop going.
                return true;
            }

            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "connect":
                        _output.WriteLine("Opening the Fennovex sign-in page in your browser...");
                        // When the call returns false, only the account state is printed.
                        if (await FennovexSession.ConnectWithBrowserAsync())
                        {
                            _output.WriteLine("Connected.");
                        }
                        PrintAccount();
                        break;
                    case "cancel":
                        FennovexSession.CancelConnect();
                        break;
                    case "account":
                        await FennovexSession.RefreshStatusAsync();
                        PrintAccount();
                        break;
                    case "signout":
                        await FennovexSession.SignOutAsync();
                        PrintAccount();
                        break;
                    case "buy":
                        FennovexSession.OpenPricingPage();
                        break;
                    case "dashboard":
                        FennovexSession.OpenAccountDashboard();
                        break;
                    case "devices":
                        FennovexSession.OpenManageDevices();
                        break;
                    case "product":
                        FennovexSession.OpenProductPage();
                        break;
                    case "download":
                        FennovexSession.OpenDownloadPage();
                        break;
                    case "start":
                        ProcessingService.StartProcessing();
                        break;
                    case "stop":
                        ProcessingService.StopProcessing();
                        break;
                    case "reset":
                        ProcessingService.ResetSession();
                        break;
                    case "once":
                        ProcessingService.ProcessOnce(RectangleF.Empty);
                        break;
                    // If the value has no third word or TrySet refuses it, the when clause fails
                    // and the default case prints the usage.
                    case "set" when words.Length == 3 && TrySet(words[1], words[2]):
                        break;
                    case "level":
                        // Samples the configured source once and prints the peak with two
                        // decimals, e.g. 0.5 prints as 0.50.
                        var level = GameAudioLevelMonitor.SamplePeakLevel(
                            TranslationConfiguration.AudioSourceType,
                            TranslationConfiguration.AudioDeviceId,
                            TranslationConfiguration.TargetProcessId,
                            TranslationConfiguration.TargetProcessName);
                        _output.WriteLine($"Level ({TranslationConfiguration.AudioSourceType}): {level:0.00}");
                        break;
                    // The words after the command are joined with single spaces, so a path cut by
                    // the three-way split is rebuilt. The whole file is read into memory and sent
                    // with the source language's ISO code, which is null for a language without a
                    // descriptor.
                    case "transcribe" when words.Length > 1:
                        var isoCode = LanguageService.GetLanguageDescriptor(TranslationConfiguration.TranslateFromLang)?.IsoCode;
                        var transcript = await _transcriber.TranscribeDetailedAsync(
                            File.ReadAllBytes(string.Join(' ', words.Skip(1))), TranslationConfiguration, isoCode, CancellationToken.None);
                        // The speaker suffix is added only when the result carries a speaker id.
                        _output.WriteLine($"Transcript: {transcript.Text}" + (transcript.ApiSpeakerId.HasValue ? $" (speaker {transcript.ApiSpeakerId})" : string.Empty));
                        break;
                    case "quit":
                        return false;
                    default:
                        _output.WriteLine(Usage);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing wav file or a failing account call, becomes one
                // error line with only the exception message, and the loop goes on.
                _output.WriteLine("[error] " + ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Sets a settable property of one of the three configurations, enums by name.
        /// </summary>
        private bool TrySet(string name, string value)
        {
            // GetProperty matches the public property name exactly, case included. e.g. "set
            // AutoClearTextsDelayMs 3000" passes TranslationConfiguration, finds the int property
            // on TextProcessingConfiguration, converts "3000" to 3000 and prints
            // "AutoClearTextsDelayMs = 3000".
            foreach (var configuration in _configurations)
            {
                var property = configuration.GetType().GetProperty(name);
                if (property == null || !property.CanWrite)
                {
                    continue;
                }

                var converter = TypeDescriptor.GetConverter(property.PropertyType);
                object converted;
                try
                {
                    // A value the converter rejects returns false and the property keeps its old
                    // value.
                    converted = converter.ConvertFromInvariantString(value);
                }
                catch (Exception)
                {
                    return false;
                }

                // The assignment goes through the property's setter, so a configuration that
                // raises PropertyChanged does so here too.
                property.SetValue(configuration, converted);
                _output.WriteLine($"{property.Name} = {converted}");
                return true;
            }

            // No configuration has a writable property of that name.
            return false;
        }

        /// <summary>
        /// Prints whether the account is connected; when it is, the user, plan and time, and all
        /// blocking conditions joined on one line, e.g. "Blocked: suspended; out of time". The last
        /// error and notice lines are printed whether or not the account is connected.
        /// </summary>
        private void PrintAccount()
        {
            var session = FennovexSession;
            if (!session.IsConnected)
            {
                _output.WriteLine(session.IsConnectInProgress ? "Account: connecting..." : "Account: not connected");
            }
            else
            {
                _output.WriteLine($"Account: {session.UserDisplayName} <{session.UserEmail}>, plan {session.PlanName}");
                _output.WriteLine($"Time left: {FennovexSessionService.FormatDuration(session.RemainingSeconds)}, used: {FennovexSessionService.FormatDuration(session.UsedSeconds)}");
                var flags = new[]
                {
                    session.IsSuspended ? "suspended" : null,
                    session.IsMaintenanceMode ? "maintenance: " + session.MaintenanceMessage : null,
                    session.IsUpdateRequired ? $"update required (minimum {session.MinRequiredVersion}, latest {session.LatestAppVersion}, {session.DownloadUrl})" : null,
                    session.IsQuotaExceeded ? "out of time" : null
                }.Where(flag => flag != null).ToArray();
                if (flags.Length > 0)
                {
                    _output.WriteLine("Blocked: " + string.Join("; ", flags));
                }
            }

            if (!string.IsNullOrWhiteSpace(session.LastErrorCode))
            {
                _output.WriteLine($"Last error: {session.LastErrorCode} {session.LastErrorMessage}");
            }

            if (!string.IsNullOrWhiteSpace(session.LastNotice))
            {
                _output.WriteLine("Notice: " + session.LastNotice);
            }
        }

        private void OnTranslationBlocked(object sender, FennovexTranslationStopEventArgs e)
        {
            // Stops that do not ask for the account screen print nothing.
            if (e.RequiresAccountScreen)
            {
                PrintAccount();
            }
        }

        public void Dispose()
        {
            // The handler is unhooked first, so no account printing can start while the services
            // are disposed. The logger factory goes last, after the services that received its
            // loggers.
            FennovexSession.TranslationBlocked -= OnTranslationBlocked;
            ProcessingService.Dispose();
            FennovexSession.Dispose();
            _loggerFactory.Dispose();
        }
    }
}
