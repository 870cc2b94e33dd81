using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Newtonsoft.Json.Linq;
using Xunit;
using FacebookSdk = Facebook;

namespace FacebookWrapperTests
{
    // Inside the namespace, Facebook names the wrapper's class rather than the SDK's namespace.
    using FacebookWrapper;

    /// <summary>
    /// Records every listener call, in order.
    /// </summary>
    class Player : IFacebookListener
    {
        /// <summary>
        /// A concurrent queue, because listener calls can arrive on another thread while the test
        /// thread reads the log.
        /// </summary>
        public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();

        public void notifyFacebookLogin() { Log.Enqueue("login"); }
        public void notifyFacebookRequests(List<string> keys, List<string> values) { Log.Enqueue("requests " + Pairs(keys, values)); }
        public void notifyFacebookRequestsForUser(List<string> keys, List<string> values) { Log.Enqueue("user requests " + Pairs(keys, values)); }
        public void notifyImageReceived(byte[] picData, string facebookId) { Log.Enqueue("picture " + facebookId); }
        public void notifyFacebookRequestTicket(string idDest, string requestId, bool bSuccess) { Log.Enqueue("ticket request " + idDest + " " + requestId + " " + bSuccess); }
        public void notifyFacebookSendEnergy(string idDest, bool bSuccess) { Log.Enqueue("energy " + idDest + " " + bSuccess); }
        public void notifyFacebookSendTicket(string idDest, bool bSuccess) { Log.Enqueue("ticket " + idDest + " " + bSuccess); }

        /// <summary>
        /// Joins two parallel lists into comma-separated pairs: keys [a,b] with values [1,2] give
        /// "a=1,b=2". Values must be at least as long as keys, or the indexing throws.
        /// </summary>
        static string Pairs(List<string> keys, List<string> values)
        {
            return string.Join(",", keys.Select((key, i) => key + "=" + values[i]));
        }
    }

    public class FacebookTests
    {
        private static readonly DrawingSurface surface = new DrawingSurface();
        /// <summary>
        /// The collection initializer adds the surface through UIElementCollection, so the
        /// surface's Parent becomes this grid.
        /// </summary>
        private static readonly Grid page = new Grid { Children = { surface } };
        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts with an empty log.
        /// </summary>
        private readonly Player player = new Player();

        public FacebookTests()
        {
            // The grid holds only the surface until a browser exists, so only the first instance
            // probes; later tests reuse that browser.
            if (page.Children.Count == 1)
            {
                Probe(TestServer.Url);
            }
            // Graph is static and some tests change it, so it is cleared and refilled for each
            // test.
            FacebookSdk.FacebookClient.Graph.Clear();
            FacebookSdk.FacebookClient.Graph["me"] = "{\"id\":\"100\",\"name\":\"Ada Player\",\"first_name\":\"Ada\",\"last_name\":\"Player\"}";
            FacebookSdk.FacebookClient.Graph["me/friends"] = "{\"data\":[{\"id\":\"201\",\"name\":\"Ben\"},{\"id\":\"202\",\"name\":\"Cleo\"}]}";
            // Request 9001 goes from 201 to the user, 9002 from the user to 202, and 9003 from 202
            // to the user; 9003's type, gift, is the one the pending-requests test expects to be
            // skipped.
            FacebookSdk.FacebookClient.Graph["apprequest"] = "[" +
                "{\"request_id\":\"9001\",\"recipient_uid\":100,\"sender_uid\":201,\"created_time\":5,\"data\":\"{\\\"requestType:energy\\\"}\"}," +
                "{\"request_id\":\"9002\",\"recipient_uid\":202,\"sender_uid\":100,\"created_time\":6,\"data\":\"{\\\"requestType:ticket_request\\\"}\"}," +
                "{\"request_id\":\"9003\",\"recipient_uid\":100,\"sender_uid\":202,\"created_time\":7,\"data\":\"{\\\"requestType:gift\\\"}\"}]";
        }

        /// <summary>
        /// Creates the browser, or probes again, with the connection probe sent through the proxy given.
        /// </summary>
        private static void Probe(string proxy)
        {
            // This sets a process-wide default proxy. The content server answers GETs for foreign
            // hosts, so the probe succeeds only when it goes through TestServer.Url.
            HttpClient.DefaultProxy = new WebProxy(proxy, true);
            // The browser is created on the UI thread, so the probe's result is polled for rather
            // than read at once.
            Deployment.Current.Dispatcher.BeginInvoke(() => Facebook.CreateFacebookBrowser(page));
            // Waits until connectivity reads true for the test server's address and false for any
            // other.
            TestServer.WaitUntil(() => Facebook.IsConnectedToInternet() == (proxy == TestServer.Url));
        }

        private static WebBrowser Browser
        {
            // Index 1, because the drawing surface is child 0.
            get { return (WebBrowser)page.Children[1]; }
        }

        /// <summary>
        /// Waits for the page the library opened and leaves it for the address given.
        /// </summary>
        private static void Play(string address)
        {
            TestServer.WaitUntil(Facebook.IsBrowserActive);
            Browser.Navigate(new Uri(address));
            // Navigate raises Navigated on the UI thread, and the library closes its browser in
            // reaction; waiting here keeps the next step from racing that close.
            TestServer.WaitUntil(() => !Facebook.IsBrowserActive());
        }

        private void Login(string redirect = "https://m.facebook.com/connect/login_success.html#access_token=T1&expires_in=3600")
        {
            Facebook.loginAsync(player, true);
            Play(redirect);
            // The listener hears "login" on failure as well as success, so this only waits for the
            // attempt to finish.
            TestServer.WaitUntil(() => player.Log.Contains("login"));
        }

        [Fact]
        public void BrowserIsAddedCollapsedAndClosesOnRequest()
        {
            Assert.Equal(2, page.Children.Count);
            Assert.Equal(Visibility.Collapsed, Browser.Visibility);
            Assert.Equal(800, Browser.Height);
            Assert.False(Facebook.IsBrowserActive());
            Facebook.facebookClearCookies();

            // The game's drawing surface is hidden while the browser shows.
            Facebook.loginAsync(player, true);
            TestServer.WaitUntil(Facebook.IsBrowserActive);
            TestServer.WaitUntil(() => surface.Visibility == Visibility.Collapsed);
            Facebook.CloseBrowser();
            TestServer.WaitUntil(() => surface.Visibility == Visibility.Visible);
            TestServer.WaitUntil(() => !Facebook.IsBrowserActive());
            Assert.Contains("login", player.Log);
            // Closing the browser ends the attempt and reports login, but no session results.
            Assert.False(Facebook.isLoggedIn());

            WebBrowser other = new WebBrowser();
            // Activity follows the visibility of whichever browser is set, so the original browser
            // is restored for later tests.
            Facebook.SetFacebookBrowser(other);
            other.Visibility = Visibility.Visible;
            Assert.True(Facebook.IsBrowserActive());
            Facebook.SetFacebookBrowser(Browser);
        }

        [Fact]
        public void WithoutTheProbeAnsweringLoginIsRefusedAtOnce()
        {
            // Login is attempted while the probe fails. Probing through the test server again
            // restores connectivity before the asserts, which show that login was reported without
            // a browser ever opening.
            Probe("http://127.0.0.1:9");
            Facebook.loginAsync(player, true);
            Probe(TestServer.Url);

            Assert.Contains("login", player.Log);
            Assert.False(Facebook.isLoggedIn());
            Assert.False(Facebook.IsBrowserActive());
        }

        [Fact]
        public void LoginReadsTheTokenFromTheRedirectAndLoadsProfileAndFriends()
        {
            Login();

            Assert.True(Facebook.isLoggedIn());
            Assert.True(Facebook.FacebookSessionActive());
            Assert.Equal("T1", Facebook.Token);
            Assert.Equal("100", Facebook.id);
            Assert.Equal("Ada Player", Facebook.Name);
            Assert.Equal("Ada", Facebook.FirstName);
            Assert.Equal(2, Facebook.getNumFacebookFriends());
            // Loading the profile and friends adds no listener call beyond "login".
            Assert.Single(player.Log);
        }

        [Fact]
        public void ARedirectWithoutExpiryFailsTheLogin()
        {
            // The redirect has an access token but no expires_in.
            Login("https://m.facebook.com/connect/login_success.html#access_token=T1");
            Assert.False(Facebook.isLoggedIn());
            Assert.False(Facebook.FacebookSessionActive());
        }

        [Fact]
        public void LogoutEndsTheSession()
        {
            Login();
            Facebook.logout();
            Assert.False(Facebook.isLoggedIn());
            Assert.False(Facebook.FacebookSessionActive());
        }

        [Fact]
        public void FriendsAreReadByIndexAndFoundById()
        {
            Login();
            Assert.Equal(1, Facebook.getFriendIdx("202"));
            Assert.Equal("202", Facebook.getFacebookFriendId(1));
            Assert.Equal("Cleo", Facebook.getFacebookFriendName(1));
            Assert.Equal(-1, Facebook.getFriendIdx("999"));
        }

        [Fact]
        public void AFailedPictureDownloadClearsTheSessionWithoutTellingTheListener()
        {
            Login();
            // This download is expected to fail; the test waits for the session to clear, then
            // checks that no picture was reported.
            Facebook.getFacebookFriendPicDataAsync("201");
            TestServer.WaitUntil(() => !Facebook.isLoggedIn());
            Assert.DoesNotContain(player.Log, entry => entry.StartsWith("picture"));
        }

        [Fact]
        public void PendingRequestsCoverEveryFriendAndSkipUnknownTypes()
        {
            Login();
            Facebook.getPendingRequests();
            Facebook.getPendingRequestsForUser("202");
            // Three entries: "login" plus one answer for each request call.
            TestServer.WaitUntil(() => player.Log.Count == 3);

            // With friends 201 and 202, requests 9001 and 9002 are kept, while 9003 (gift) is
            // skipped. For user 202, only 9002 remains, because 9003 is a gift.
            Assert.Contains("requests numOfFriends=2,friend0=201,friend1=202,"
                + "id0=9001,recipient0=100,sender0=201,createtime0=5,requestType0=energy,"
                + "id1=9002,recipient1=202,sender1=100,createtime1=6,requestType1=ticket_request,length=2", player.Log);
            Assert.Contains("user requests numOfFriends=1,friend0=202,"
                + "id0=9002,recipient0=202,sender0=100,createtime0=6,requestType0=ticket_request,length=1", player.Log);
        }

        [Fact]
        public void RequestDialogsReportTheirRedirectToTheListener()
        {
            Login();
            Facebook.sendEnergy("201", "Energy", "Have some");
            Play("http://requests.example/wmw2/?request=1&to=201");
            Facebook.sendTicket("202", "Ticket", "Have one");
            Play("http://requests.example/wmw2/?request=2&to=202");
            Facebook.requestTicket("201", "Ticket", "Send one?", "9002");
            // A redirect without request and to parameters makes requestTicket report failure,
            // logged as "ticket request 201 9002 False".
            Play("http://requests.example/wmw2/");
            Facebook.requestEnergy("202", "Energy", "Send some?");
            Play("http://requests.example/wmw2/?request=3&to=202");

            // requestEnergy's redirect adds no entry to the log.
            Assert.Equal(new[] { "login", "energy 201 True", "ticket 202 True", "ticket request 201 9002 False" }, player.Log);
        }

        [Fact]
        public void InvitesArePostedAndRequestsDeleted()
        {
            Login();
            Facebook.inviteFriends("201,202", "Join", "Come and play");
            Facebook.deleteRequest("9001");

            // The invite is stored as a new graph object whose serialized "to" holds both friend
            // ids.
            Assert.Contains(FacebookSdk.FacebookClient.Graph.Values, json => json.Contains("\"to\":\"201,202\""));
            // Deleting 9001 removes it from the stored app requests, leaving 9002 and 9003 in
            // order.
            Assert.Equal(new[] { "9002", "9003" }, JArray.Parse(FacebookSdk.FacebookClient.Graph["apprequest"]).Select(request => (string)request["request_id"]));
        }
    }
}
