// Plays the game's part for FacebookWrapper on the Facebook stand-in: login through the browser,
// friends, pending requests, request dialogs, invites, deleting a request and logout. The browser
// renders nothing, so this program plays each page by sending the browser to the address the page
// would redirect to. The graph (profile, friends, requests) comes from a JSON file.
// Usage: FacebookExample <content server URL, e.g. http://127.0.0.1:5080> <graph.json>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Newtonsoft.Json.Linq;

namespace FacebookExample
{
    // Inside the namespace, Facebook names the wrapper's class rather than the SDK's namespace.
    using FacebookWrapper;

    class Game : IFacebookListener
    {
        public readonly AutoResetEvent Done = new AutoResetEvent(false);

        public void notifyFacebookLogin() { Console.WriteLine("login answered"); Done.Set(); }
        public void notifyFacebookRequests(List<string> keys, List<string> values) { Print("pending requests", keys, values); }
        public void notifyFacebookRequestsForUser(List<string> keys, List<string> values) { Print("pending requests for the user", keys, values); }
        public void notifyImageReceived(byte[] picData, string facebookId) { Console.WriteLine("picture of " + facebookId + ": " + picData.Length + " bytes"); Done.Set(); }
        public void notifyFacebookRequestTicket(string idDest, string requestId, bool bSuccess) { Console.WriteLine("ticket requested from " + idDest + " for request " + requestId + ": " + bSuccess); Done.Set(); }
        public void notifyFacebookSendEnergy(string idDest, bool bSuccess) { Console.WriteLine("energy sent to " + idDest + ": " + bSuccess); Done.Set(); }
        public void notifyFacebookSendTicket(string idDest, bool bSuccess) { Console.WriteLine("ticket sent to " + idDest + ": " + bSuccess); Done.Set(); }

        void Print(string what, List<string> keys, List<string> values)
        {
            Console.WriteLine(what + ": " + string.Join(", ", keys.Select((key, i) => key + "=" + values[i])));
            Done.Set();
        }
    }

    static class Program
    {
        static WebBrowser browser;

        static void Main(string[] args)
        {
            HttpClient.DefaultProxy = new WebProxy(args[0]);
            foreach (JProperty path in JObject.Parse(File.ReadAllText(args[1])).Properties())
            {
                global::Facebook.FacebookClient.Graph[path.Name] = path.Value.ToString();
            }
            Game game = new Game();
            Grid page = new Grid();
            Deployment.Current.Dispatcher.BeginInvoke(() => Facebook.CreateFacebookBrowser(page));
            WaitUntil(() => Facebook.IsConnectedToInternet());
            browser = (WebBrowser)page.Children[0];
            Console.WriteLine("connected: " + Facebook.IsConnectedToInternet());

            Facebook.loginAsync(game, true);
            Play("https://m.facebook.com/connect/login_success.html#access_token=EXAMPLE_TOKEN&expires_in=5183999", game);
            Console.WriteLine("logged in: " + Facebook.isLoggedIn() + ", session active: " + Facebook.FacebookSessionActive()
                + ", " + Facebook.Name + " (" + Facebook.id + ")");
            int friends = Facebook.getNumFacebookFriends();
            Console.WriteLine("friends: " + friends);
            for (int i = 0; i < friends; i++)
            {
                string id = Facebook.getFacebookFriendId(i);
                Console.WriteLine("  " + Facebook.getFriendIdx(id) + ": " + id + " " + Facebook.getFacebookFriendName(i));
            }

            // The ids come from the friend list and the graph file, going round them when they are short.
            Func<int, string> friend = n => Facebook.getFacebookFriendId(n % friends);
            string[] requests = Requests();
            Func<int, string> request = n => requests[n % requests.Length];

            Facebook.getPendingRequests();
            game.Done.WaitOne();
            Facebook.getPendingRequestsForUser(friend(0));
            game.Done.WaitOne();

            Facebook.sendEnergy(friend(1), "Energy", "Here is some energy");
            Play("http://requests.example/wmw2/?request=5001&to=" + friend(1), game);
            Facebook.sendTicket(friend(2), "Ticket", "Have a ticket");
            Play("http://requests.example/wmw2/?request=5002&to=" + friend(2), game);
            Facebook.requestTicket(friend(0), "Ticket", "Could you send a ticket?", request(1));
            Play("http://requests.example/wmw2/?request=5003&to=" + friend(0), game);

            HashSet<string> before = new HashSet<string>(global::Facebook.FacebookClient.Graph.Keys);
            Facebook.inviteFriends(friend(1) + "," + friend(2), "Join me", "Come and play");
            foreach (string path in global::Facebook.FacebookClient.Graph.Keys.Where(path => !before.Contains(path)))
            {
                Console.WriteLine("invite posted as " + path + ": " + global::Facebook.FacebookClient.Graph[path]);
            }
            Facebook.deleteRequest(request(0));
            Console.WriteLine("requests left after deleting " + request(0) + ": " + string.Join(", ", Requests()));

            Facebook.logout();
            Console.WriteLine("logged in after logout: " + Facebook.isLoggedIn());
        }

        static string[] Requests()
        {
            return JArray.Parse(global::Facebook.FacebookClient.Graph["apprequest"]).Select(request => (string)request["request_id"]).ToArray();
        }

        /// <summary>
        /// Waits for the page the library opened, leaves it for the address given, and waits for the
        /// listener's answer and for the browser to close.
        /// </summary>
        static void Play(string address, Game game)
        {
            WaitUntil(() => Facebook.IsBrowserActive());
            browser.Navigate(new Uri(address));
            game.Done.WaitOne();
            WaitUntil(() => !Facebook.IsBrowserActive());
        }

        static void WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
        }
    }
}
