using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Translumo.Infrastructure.Fennovex;
using Xunit;

namespace GamersTranslate.Tests
{
    public class AccountTests
    {
        [Fact]
        public async Task ConnectSavesTheTokenAndLoadsTheUnpaidAccount()
        {
            using var app = await TestApp.CreateAsync();

            await app.ConnectAsync();

            Assert.NotNull(DpapiSecretStore.LoadDeviceToken());
            Assert.Contains("Connected.", app.Output.ToString());
            Assert.Contains("plan Pay-as-you-go (stand-in)", app.Output.ToString());
            Assert.Contains("Time left: 0m", app.Output.ToString());
        }

        [Fact]
        public async Task CancelEndsASignInLeftOpenInTheBrowser()
        {
            using var app = await TestApp.CreateAsync();
            // The scripted browser only prints the address it is given, so nothing ever completes
            // the sign-in.
            StandIns.UseBrowserScript("echo \"[browser] $1\"");

            // Not awaited yet, because connect must still be in flight when cancel runs; awaiting
            // it first would wait on a sign-in that nobody finishes.
            var connecting = app.RunAsync("connect");
            await app.RunAsync("cancel");
            await connecting;

            Assert.False(app.App.FennovexSession.IsConnected);
            Assert.Contains("Last error: CONNECT_TIMEOUT", app.Output.ToString());
        }

        [Fact]
        public async Task AccountRefreshReportsASuspensionAsABlock()
        {
            using var app = await TestApp.CreateAsync();
            await app.ConnectAsync(seconds: 600);
            string blockedCode = null;
            // Subscribed after connecting, so only a block raised by the later refresh is
            // recorded.
            app.App.FennovexSession.TranslationBlocked += (_, e) => blockedCode = e.Code;

            StandIns.Fennovex.SetAccount(app.InstallId, "suspended");
            await app.RunAsync("account");

            Assert.Equal("ACCOUNT_SUSPENDED", blockedCode);
            Assert.Contains("Blocked: suspended", app.Output.ToString());
        }

        [Fact]
        public async Task AnAccountRefreshPastTheTimeoutIsShownAsANetworkError()
        {
            using var app = await TestApp.CreateAsync();
            await app.ConnectAsync();

            StandIns.Fennovex.DelayNextStatus(16000);
            await app.RunAsync("account");

            Assert.Contains("Last error: NETWORK_ERROR", app.Output.ToString());
        }

        [Fact]
        public async Task SignOutForgetsTheTokenHereAndOnTheServer()
        {
            using var app = await TestApp.CreateAsync();
            await app.ConnectAsync();
            // Read before signing out, because sign-out erases the stored token and the last
            // assert needs it to query the server directly.
            var token = DpapiSecretStore.LoadDeviceToken();

            await app.RunAsync("signout");

            Assert.Null(DpapiSecretStore.LoadDeviceToken());
            Assert.EndsWith("Account: not connected\n", app.Output.ToString());
            // A 401 for the old token shows that sign-out reached the server and was not only done
            // locally.
            Assert.Equal(HttpStatusCode.Unauthorized, await StatusCodeForTokenAsync(token));
        }

        [Fact]
        public async Task StartWithNoTimeLeftIsRefusedByThePaywall()
        {
            using var app = await TestApp.CreateAsync();
            await app.ConnectAsync();

            await app.RunAsync("start");

            Assert.Contains("[error] Your translation time balance is 0.", app.Output.ToString());
            Assert.False(app.App.ProcessingService.IsStarted);
        }

        [Fact]
        public async Task BuyOpensThePricingPageInTheBrowser()
        {
            using var app = await TestApp.CreateAsync();

            await app.RunAsync("buy");

            // The browser's request can arrive after the command returns, so the test polls up to
            // 100 times at 50 ms, about 5 seconds, before the final assert.
            for (var i = 0; i < 100 && !StandIns.Fennovex.HasServed("/software/gamers-translate"); i++)
            {
                await Task.Delay(50);
            }
            Assert.True(StandIns.Fennovex.HasServed("/software/gamers-translate"));
        }

        [Fact]
        public async Task A401WithoutCodeIsTakenAsARevokedSession()
        {
            using var app = await TestApp.CreateAsync();
            await app.ConnectAsync();
            // Revoking the token behind the app's back makes the next status call fail with a 401
            // that carries no error code, which the app must treat as a revoked session.
            await SignOutAtServerAsync(DpapiSecretStore.LoadDeviceToken());

            await app.RunAsync("account");

            Assert.False(app.App.FennovexSession.IsConnected);
            Assert.Contains("Last error: SESSION_REVOKED This device was disconnected.", app.Output.ToString());
        }

        [Fact]
        public async Task ASignInCodeIssuedForAnotherChallengeIsRefused()
        {
            using var app = await TestApp.CreateAsync();
            // The scripted browser fetches the sign-in link, following redirects, after replacing
            // its challenge value, so the code that comes back belongs to a challenge the app
            // never issued.
            StandIns.UseBrowserScript("curl -s -L --noproxy '*' -o /dev/null \"$(echo \"$1\" | sed 's/challenge=[^&]*/challenge=forged/')\"");

            await app.RunAsync("connect");

            Assert.False(app.App.FennovexSession.IsConnected);
            Assert.Contains("Last error: CODE_INVALID", app.Output.ToString());
        }

        /// <summary>
        /// Returns only the status code; GetAsync does not throw on a failure status, so a 401
        /// comes back as a value the caller can assert on.
        /// </summary>
        private static async Task<HttpStatusCode> StatusCodeForTokenAsync(string token)
        {
            using var client = new HttpClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await client.GetAsync(StandIns.BaseUrl + "/v1/app/status");
            return response.StatusCode;
        }

        private static async Task SignOutAtServerAsync(string token)
        {
            using var client = new HttpClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await client.PostAsync(StandIns.BaseUrl + "/v1/app/sign-out", new StringContent("{}"));
            response.EnsureSuccessStatusCode();
        }
    }
}
