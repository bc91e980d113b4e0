/*
 * Drives a TestApp through its one-line commands and reads the console output.
 */
using System.Threading.Tasks;
using Xunit;

namespace GamersTranslate.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task OncePrintsTheModeStatusLine()
        {
            using var app = await TestApp.CreateAsync();

            await app.RunAsync("once");

            Assert.Contains("[status] Gamers Translate runs in real-time Voice-to-Subtitle mode.", app.Output.ToString());
        }

        /// <summary>
        /// Without a connected account, start must print an error and leave processing stopped.
        /// </summary>
        [Fact]
        public async Task StartWithoutAccountAsksToConnectAndStaysStopped()
        {
            using var app = await TestApp.CreateAsync();

            await app.RunAsync("start");

            Assert.Contains("[error] Connect your Fennovex account", app.Output.ToString());
            Assert.False(app.App.ProcessingService.IsStarted);
        }

        [Fact]
        public async Task SetTakesSettingsByNameAndRefusesUnknownOnes()
        {
            using var app = await TestApp.CreateAsync();

            await app.RunAsync("set TranslateToLang French");
            await app.RunAsync("set Nope 1");
            // A known boolean setting with a value that is neither true nor false.
            await app.RunAsync("set StrictVoiceFilter maybe");

            Assert.Equal(Translumo.Infrastructure.Languages.French, app.App.TranslationConfiguration.TranslateToLang);
            // Each of the two refused set commands is expected to print "Commands:" once, so
            // splitting yields three pieces and the count is Length - 1.
            Assert.Equal(2, app.Output.ToString().Split("Commands:").Length - 1);
        }
    }
}
