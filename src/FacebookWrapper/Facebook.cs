/*
 * Wraps Facebook login, the friend list and app requests around one shared WebBrowser control and
 * a Facebook SDK client, all kept in static state. A caller first places the browser with
 * CreateFacebookBrowser, which also starts a connectivity probe, and then calls loginAsync. The
 * browser opens the OAuth dialog, WebBrowser_Navigated reads the token from the success redirect,
 * and LoginCallback and loginResponse build the session, load the profile and friends, and notify
 * the listener. Requests and gifts reuse the same browser through sendRequest, where the redirect
 * address decides the outcome. Pending requests are read back by an FQL query and flattened into
 * parallel key and value lists for the listener.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using Microsoft.Devices;
using System.Diagnostics;
using System.Windows.Media.Animation;
using Windows.UI;
using Windows.Storage;
using Windows.ApplicationModel;
using Windows.Graphics.Display;
using Windows.System.Threading;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Info;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Net.NetworkInformation;
using Newtonsoft.Json;
using Facebook;
using Facebook.Client;

namespace FacebookWrapper
{
	public sealed class Facebook
	{
		private const string ApplicationId = "YOUR_FACEBOOK_APP_ID";
		private const string ApplicationSecret = "YOUR_FACEBOOK_APP_SECRET";

		private const string RequestBaseUrl = "http://www.facebook.com/";
		private const string RequestAppUrl = "dialog/apprequests?app_id=";
		private const string RequestRedirectBaseUrl = "http://requests.example/wmw2";
		
		/// <summary>
		/// Receives every outcome notification. loginAsync sets it, and each call checks it for
		/// null, so events raised before a login are dropped.
		/// </summary>
		private static IFacebookListener listener;
		private static Microsoft.Phone.Controls.WebBrowser mWebBrowser = null;
		/// <summary>
		/// Set while an app request dialog is open. WebBrowser_Navigated checks it before the login
		/// flag, and CloseBrowser clears it.
		/// </summary>
		private static FacebookRequest mCurrentFacebookRequest = null;
		/// <summary>
		/// Stays true from LaunchLoginOnBrowser until the success page is parsed or CloseBrowser
		/// reports the login as failed.
		/// </summary>
		private static bool bFBLoginInProgress = false;
		/// <summary>
		/// Holds the result of the last CheckInternetConnectionAsync probe and is false until a
		/// probe succeeds.
		/// </summary>
		private static bool bInternetActive = false;

		private static FacebookSessionClient facebookSessionClient = null;
		private static FacebookSession facebookSession = null;
		private static FacebookClient facebookClient = null;
		/// <summary>
		/// Filled by loginResponse. The positions in this list are the indices used by
		/// getFriendIdx, getFacebookFriendId and getFacebookFriendName.
		/// </summary>
		private static ObservableCollection<Friend> friends = new ObservableCollection<Friend>();
		
		public static string id { get; set; }
		public static string Token { get; set; }
		public static string Name { get; set; }
		public static string FirstName { get; set; }
		public static string LastName { get; set; }
		public static string apprequestAccessToken { get; set; }
		public static Uri PictureUri { get; set; }

		/// <summary>
		/// A session counts as active only if it exists, expires after the current UTC time, and
		/// has both a token and a Facebook id. The id is set only by loginResponse after the
		/// profile call, so a session with a token alone is not active.
		/// </summary>
		public static bool FacebookSessionActive()
		{
			FacebookSession session = Facebook.facebookSession;

			if (session != null)
			{
				if ((session.Expires.CompareTo (DateTime.UtcNow) > 0) &&
				    (session.AccessToken != null))
				{
					if (session.FacebookId != null)
					{
						return true;
					}
				}
			}
			return false;
		}
        
        /// <summary>
        /// Builds the browser only once, sized to the app's content area, hidden, and added to
        /// pageRoot. Later calls reuse that control but still start a new connectivity probe.
        /// </summary>
        public static void CreateFacebookBrowser(Grid pageRoot)
		{
			if (mWebBrowser == null)
			{
				mWebBrowser = new Microsoft.Phone.Controls.WebBrowser();

				mWebBrowser.HorizontalAlignment = HorizontalAlignment.Left;
				mWebBrowser.VerticalAlignment = VerticalAlignment.Top;
				mWebBrowser.IsScriptEnabled = true;
				// This handler alone turns navigations into login and request results.
				mWebBrowser.Navigated += WebBrowser_Navigated;

				mWebBrowser.Width = Application.Current.Host.Content.ActualWidth;
				mWebBrowser.Height = Application.Current.Host.Content.ActualHeight;

				mWebBrowser.Visibility = Visibility.Collapsed;

				pageRoot.Children.Add(mWebBrowser);
			}

			CheckInternetConnectionAsync();
		}

        public static void SetFacebookBrowser(Microsoft.Phone.Controls.WebBrowser browser)
        {
            mWebBrowser = browser;
        }

        /// <summary>
        /// Needs the browser to exist. The returned task is not awaited.
        /// </summary>
        public static void facebookClearCookies()
		{
			mWebBrowser.ClearCookiesAsync();
		}

		public static bool IsBrowserActive()
		{
			return mWebBrowser.Visibility == Visibility.Visible; 
		}

		/// <summary>
		/// Shows or hides the browser and sets every DrawingSurface sibling in the same Grid to the
		/// opposite state, so the rendering surface is hidden while a page is shown. The browser's
		/// parent is cast to Grid, so a browser passed to SetFacebookBrowser needs a Grid parent
		/// too. Callers run this through the Dispatcher because it touches UI elements.
		/// </summary>
		private static void SetBrowserVisible(bool bVisible)
		{
			mWebBrowser.Visibility = bVisible ? Visibility.Visible : Visibility.Collapsed;

			Grid parentGrid = (Grid)mWebBrowser.Parent;
			
			foreach (UIElement child in parentGrid.Children)
			{
				if (child is DrawingSurface)
				{
					child.Visibility = !bVisible ? Visibility.Visible : Visibility.Collapsed;
				}
			}
		}
		
		/// <summary>
		/// The request is stored before dispatching so the Navigated handler can match its
		/// redirect. If navigation throws, the listener is told the request failed through
		/// RequestCallback.
		/// </summary>
		private static void LaunchRequestOnBrowser(FacebookRequest request)
		{
			mCurrentFacebookRequest = request;
			Deployment.Current.Dispatcher.BeginInvoke(() =>
			{
				try
				{
					mWebBrowser.Navigate(mCurrentFacebookRequest.mRequestURI);
					SetBrowserVisible(true);
				}
				catch
				{
					RequestCallback(false, mCurrentFacebookRequest.sRequestIdDest, mCurrentFacebookRequest.sRequestId, mCurrentFacebookRequest.sRequestType);
				}
			});
		}
		
        /// <summary>
        /// loginAsync passes bRetry as bVisible, so the login page stays hidden unless bRetry is
        /// true. A WebException leaves the login in progress. Any other failure hides the browser
        /// and reports a failed login with an empty token and expiry.
        /// </summary>
        private static void LaunchLoginOnBrowser(bool bVisible, string loginUrl)
		{
			bFBLoginInProgress = true;
			Deployment.Current.Dispatcher.BeginInvoke(() =>
			{
				try
				{
					mWebBrowser.Navigate(new Uri(loginUrl));
					SetBrowserVisible(bVisible);
				}
				catch (System.Net.WebException)
				{
				}
				catch
				{
					SetBrowserVisible(false);
					LoginCallback("", "");
				}
			});
		}
		
		/// <summary>
		/// The browser is hidden whether or not the navigation succeeds.
		/// </summary>
		public static void LaunchLogoutOnBrowser(String logoutUrl)
		{
			Deployment.Current.Dispatcher.BeginInvoke(() =>
			{
				try
				{
					mWebBrowser.Navigate(new Uri(logoutUrl));
				}
				catch
				{
				}

				SetBrowserVisible (false);
			});
		}
		
		/// <summary>
		/// Clears the pending request first. If a login was still running, it reports that login as
		/// failed. It then blanks the page and hides the browser on the UI thread.
		/// </summary>
		public static void CloseBrowser()
		{
			mCurrentFacebookRequest = null;

			if (bFBLoginInProgress)
			{
				bFBLoginInProgress = false;
				LoginCallback("", "");
			}

			Deployment.Current.Dispatcher.BeginInvoke(() =>
			{
				try
				{
					mWebBrowser.NavigateToString("");
				}
				catch
				{
				}

				SetBrowserVisible(false);
			});
		}
		
		/// <summary>
		/// An open request is checked before a login. While a request is open, pages still on
		/// facebook.com are ignored. During a login, pages other than the success page are ignored.
		/// Every other navigation ends in CloseBrowser.
		/// </summary>
		private static void WebBrowser_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
		{
			string sUrl = "";

			try
			{
				// A navigation with no usable Uri throws here and is ignored.
				sUrl = e.Uri.AbsoluteUri;
			}
			catch
			{
				return;
			}

			if(mCurrentFacebookRequest != null) //request is in progress, check for success in redirect uri, return
			{
				if(sUrl.Contains("facebook.com")) //returned too early
				{
					return;
				}

				// Any page off facebook.com that contains the stored redirect prefix counts as
				// success. Any other page counts as failure.
				if(sUrl.Contains(mCurrentFacebookRequest.sRedirectURI))
				{
					RequestCallback(true, mCurrentFacebookRequest.sRequestIdDest, mCurrentFacebookRequest.sRequestId, mCurrentFacebookRequest.sRequestType);
				}
				else
				{
					RequestCallback(false, mCurrentFacebookRequest.sRequestIdDest, mCurrentFacebookRequest.sRequestId, mCurrentFacebookRequest.sRequestType);
				}
			}
			else if(bFBLoginInProgress)
			{
				String sSuccessUriFrag = "facebook.com/connect/login_success.html";
				String sSuccessUriMFrag = "facebook.com/connect/login_success.html";

				int startIndex = -1, endIndex = -1;
				int length = 0;
				
				// Only the page's own address counts: the login dialog names the success page in
				// its redirect_uri query.
				String sPage = e.Uri.GetLeftPart(UriPartial.Path);
				if(sPage.Contains(sSuccessUriFrag) || sPage.Contains(sSuccessUriMFrag))
				{
					String authToken = "";
					String expiresIn = "";
					
					startIndex = sUrl.IndexOf("access_token=");
					if (startIndex != -1)
					{
						startIndex += 13;
						endIndex = sUrl.IndexOf("&", startIndex + 1);
						if (endIndex == -1)
						{
							endIndex = sUrl.Length;
						}
						
						length = endIndex - startIndex;
						
						authToken = sUrl.Substring(startIndex, length);
					}

					startIndex = sUrl.IndexOf("expires_in=");
					if (startIndex != -1)
					{
						// Same scan for "expires_in=", which is 11 characters long. In the example
						// above this gives "3600".
						startIndex += 11;
						endIndex = sUrl.IndexOf("&", startIndex + 1);
						if (endIndex == -1)
						{
							endIndex = sUrl.Length;
						}
						
						length = endIndex - startIndex;
						
						expiresIn = sUrl.Substring(startIndex, length);
					}

					// The flag is cleared before LoginCallback so the CloseBrowser call that
					// follows does not report a second, failed login.
					bFBLoginInProgress = false;

					LoginCallback(authToken, expiresIn);
				}
				else
				{
					return;
				}
			}

			CloseBrowser();
		}

		/// <summary>
		/// Fire-and-forget. The result is only logged, and any failure is swallowed, including one
		/// caused by having no client yet.
		/// </summary>
		public static async void deleteRequest(string requestId)
		{
			Debug.WriteLine ("Deleting request: " + requestId);

			try
			{
				object delData = await facebookClient.DeleteTaskAsync (requestId);

				Debug.WriteLine ("Deleted request: " + delData);
			}
			catch
			{
			}
		}

		public static void getPendingRequestsForUser(string user)
		{
			getPendingRequestsWithUser (user);
		}
		
		public static void getPendingRequests()
		{
			getPendingRequestsWithUser (null);
		}

		/// <summary>
		/// Backslashes are doubled before quotes are escaped, so the backslash put in front of a
		/// quote is not doubled again. For example, a"b becomes a\"b. A null value becomes an empty
		/// string.
		/// </summary>
		private static string EscapeFqlString(string value)
		{
			return value == null ? "" : value.Replace("\\", "\\\\").Replace("\"", "\\\"");
		}

		/// <summary>
		/// Returns without doing anything if there is no active session or the browser is showing.
		/// With user null it asks for requests exchanged in either direction between me() and every
		/// loaded friend. Otherwise it asks only about that one id.
		/// </summary>
		public static async void getPendingRequestsWithUser(string user)
		{
			if (!FacebookSessionActive() || IsBrowserActive())
			{
				return;
			}

			string friendString = "";
			List<string> friendIds = new List<string> ();
			
			if (user == null)
			{
				for (int i = 0; i < friends.Count; i++)
				{
					friendIds.Add(friends.ElementAt(i).id);
				}
			}
			else
			{
				friendIds.Add(user);
			}
			
			// Builds a quoted, comma-separated list. For example, ids 1 and 2 give "1","2".
			if (friendIds.Count > 0)
			{
				friendString += "\"" + EscapeFqlString(friendIds.ElementAt(0)) + "\"";
			}
			
			for (int i = 1; i < friendIds.Count; i++)
			{
				friendString += (",\"" + EscapeFqlString(friendIds.ElementAt(i)) + "\"");
			}
			
			string query = "SELECT recipient_uid, sender_uid, request_id, app_id, created_time, data, message FROM apprequest WHERE app_id = \"" + Facebook.ApplicationId + "\"" +
				" AND (" +
				"(recipient_uid IN (" + friendString + ") AND sender_uid = me())" + 
				" OR " +
				"(sender_uid IN (" + friendString + ") AND recipient_uid = me())" +
				")";
			
			// The query goes out as the q parameter on the fql Graph path.
			dynamic d = new ExpandoObject();
			d.q = query;
			
			JsonObject fqlResult = null;
			
			try
			{
				object result = await facebookClient.GetTaskAsync("fql", d);
				
				fqlResult = result as JsonObject;
			}
			catch
			{
			}
			
			// If the call failed or returned something other than a JsonObject, fqlResult is null
			// and the listener hears nothing.
			if (fqlResult != null)
			{
				JsonArray fqlResultData = (JsonArray) fqlResult ["data"];
				int numRequests = 0;
				
				// The two lists run in parallel: numOfFriends, friend0..friendN-1, then for each
				// kept request n the keys idn, recipientn, sendern, createtimen and its parsed
				// data keys with n appended, and finally length. Because n counts only kept
				// requests, the indices stay contiguous when entries are skipped.
				List<string> keys = new List<string> ();
				List<string> values = new List<string> ();
				
				keys.Add ("numOfFriends");
				values.Add ("" + friendIds.Count);
				
				for (int i = 0; i < friendIds.Count; i++)
				{
					keys.Add ("friend" + i);
					values.Add (friendIds.ElementAt (i));
				}
				
				for (int i = 0; i < fqlResultData.Count; i++)
				{
					JsonObject requestEntry = (JsonObject) fqlResultData.ElementAt(i);
					
					JsonObject parsedData = new JsonObject ();
					
					try
					{
						string fqlResultDataString = (string) requestEntry ["data"];
						// The data field follows GetRequestUrl's format. Braces and quotes are
						// stripped and the rest is split on ':'. For example, "requestType:ticket"
						// gives requestType -> ticket. Any result that is not exactly two parts
						// leaves parsedData empty.
						string[] splitData = System.Text.RegularExpressions.Regex.Split(fqlResultDataString.Replace("{", "").Replace("\"", "").Replace ("}", ""), ":");
						
						if (splitData.Count() == 2)
						{
							parsedData.Add(splitData[0], splitData[1]);
						}
					}
					catch
					{
						parsedData = new JsonObject ();
					}
					
					if (requestIsKnownType(parsedData))
					{
						keys.Add ("id" + numRequests);
						values.Add ((string) requestEntry ["request_id"]);
						
						keys.Add ("recipient" + numRequests);
						// The uid and time fields are cast to long, so they must arrive as JSON
						// numbers.
						values.Add ("" + (long) requestEntry ["recipient_uid"]);
						
						keys.Add ("sender" + numRequests);
						values.Add ("" + (long) requestEntry ["sender_uid"]);
						
						keys.Add ("createtime" + numRequests);
						values.Add ("" + (long) requestEntry ["created_time"]);
						
						foreach (string key in parsedData.Keys)
						{
							keys.Add(key + numRequests);
							values.Add((string) parsedData[key]);
						}
						
						numRequests++;
					}	
				}
				
				keys.Add ("length");
				values.Add ("" + numRequests);
				
				// A query for all friends and a query for a single user are reported through
				// different listener methods.
				if (listener != null)
				{
					if (user == null)
					{
						listener.notifyFacebookRequests(keys, values);
					}
					else
					{
						listener.notifyFacebookRequestsForUser(keys, values);
					}
				}
			}
		}
		
		/// <summary>
		/// If reading requestType fails, type stays empty and matches none of the four accepted
		/// types.
		/// </summary>
		private static bool requestIsKnownType(JsonObject request)
		{
			string type = "";

			try
			{
				type = (String)request ["requestType"];
			}
			catch
			{
			}

            return (type.Equals ("energy") || type.Equals ("energy_request") || type.Equals ("ticket") || type.Equals ("ticket_request"));
		}
		
		/// <summary>
		/// True only when the platform reports a network and the last probe succeeded. The probe
		/// runs only from CreateFacebookBrowser, so its result can be stale.
		/// </summary>
		public static bool IsConnectedToInternet()
		{
			if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
			{
				return false;
			}

			return bInternetActive;
        }
        
        /// <summary>
        /// Fetches the mobile Facebook page with a five-second timeout. A non-empty body marks the
        /// connection as active. An exception or an empty body marks it inactive. Because the
        /// method is async void, the flag updates after the caller has returned.
        /// </summary>
        private static async void CheckInternetConnectionAsync()
        {
            try
            {
                string testUriString = "";

                var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(5);
                string uri = "http://m.facebook.com";
                Task<string> testTask = client.GetStringAsync(uri);

                try
                {
                    testUriString = await testTask;
                }
                catch
                {
                    testUriString = "";
                }

                if (testTask.Exception != null)
                {
                    testUriString = "";
                }
                
                if (testUriString == null || testUriString.Length == 0)
                {
                    bInternetActive = false;
                }
                else
                {
                    bInternetActive = true;
                }
            }
            catch
            {
                bInternetActive = false;
            }
		}

		/// <summary>
		/// response_type=token makes the dialog put the token in the fragment of the redirect to
		/// the success page, where WebBrowser_Navigated reads it. Passing the string through Uri
		/// normalises it.
		/// </summary>
		public static string GetLoginURI()
		{
            string scopes = "user_about_me,read_stream,publish_stream,publish_actions,read_requests";
			string urlString = "https://m.facebook.com/dialog/oauth?client_id=" + ApplicationId + "&redirect_uri="
				+ "https://m.facebook.com/connect/login_success.html" + "&scope=" + scopes
					+ "&response_type=token";

			Uri uri = new Uri(urlString);
			return uri.AbsoluteUri;
		}
		
		/// <summary>
		/// Reads facebookSession.AccessToken, so it must run before the session is cleared, which
		/// is the order logout uses.
		/// </summary>
		public static string GetLogoutURI()
		{
			string urlString = "https://m.facebook.com/logout.php?next=" + RequestRedirectBaseUrl + "&access_token=" + facebookSession.AccessToken;
			
			Uri uri = new Uri(urlString);
			return uri.AbsoluteUri;
		}
		
		/// <summary>
		/// Success needs a non-empty token and a non-empty expiry string. The expiry is in seconds
		/// from now, so "3600" sets Expires to one hour after the current UTC time. An expiry that
		/// cannot be parsed leaves Expires as the new session had it.
		/// </summary>
		public static void LoginCallback(string authToken, string expireToken) 
        {
            bool bSuccess = (authToken != null) && (authToken.Length > 0) && (expireToken != null) && (expireToken.Length > 0);
            
            if (bSuccess)
            {
                try
                {
                    facebookSession = new FacebookSession();
                    facebookSession.AccessToken = authToken;

                    DateTime dt = DateTime.UtcNow;

                    if (expireToken != null)
                    {
                        try
                        {
                            double expireTokenInt = Double.Parse(expireToken);
                            facebookSession.Expires = dt.AddSeconds(expireTokenInt);
                            Debug.WriteLine("Expire in " + expireTokenInt);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                    bSuccess = false;
                }
            }

            loginResponse(bSuccess);
        }
		
		/// <summary>
		/// The listener is stored first, so an offline failure is still reported through
		/// loginResponse(false).
		/// </summary>
		public static void loginAsync(IFacebookListener l, bool bRetry) {
			listener = l;

			if (IsConnectedToInternet())
			{
				facebookSessionClient = new FacebookSessionClient (ApplicationId);
				
				LaunchLoginOnBrowser(bRetry, GetLoginURI());
			}
			else
			{
				loginResponse(false);
			}
		}

        /// <summary>
        /// Drops the session on failure. On success it creates the Graph client, then fetches the
        /// profile, which sets FacebookId and makes FacebookSessionActive true, then reloads the
        /// friends. If either fetch fails, logout is called. notifyFacebookLogin fires after both
        /// steps whether they succeeded or not.
        /// </summary>
        private static async void loginResponse(bool bSuccess)
		{
			if (!bSuccess)
			{
				facebookSession = null;
			}

			if (facebookSession != null)
			{
				facebookClient = new FacebookClient(facebookSession.AccessToken);
				
				try
				{
						dynamic me = await facebookClient.GetTaskAsync ("me"); // my info

						facebookSession.FacebookId = me.id;
						id = facebookSession.FacebookId;

						Name = me.name;
						Token = facebookSession.AccessToken;
						FirstName = me.first_name;
						LastName = me.last_name;
				}
				catch
				{
					logout ();
				}
                
                try
                {
                    // The list is cleared first, so a failed load leaves it empty or partly
                    // filled.
                    friends.Clear();
                    dynamic friendsB = await facebookClient.GetTaskAsync ("/me/friends");

						IDictionary<string, object> result = friendsB;

						IEnumerable<object> listOfFriends = (IEnumerable<object>)result["data"];
						foreach (object s in listOfFriends)
						{
							var friend = s as IDictionary<string, object>;

							friends.Add (new Friend{
								Name = (string)friend["name"],
								id = (string)friend["id"], 
								PictureUri = new Uri(string.Format("https://graph.facebook.com/{0}/picture?type={1}&access_token={2}", (string)friend["id"],"square",facebookSession.AccessToken))
							});
						}
				}
				catch
				{
					logout ();
				}
			}

			if(listener != null)
			{
				listener.notifyFacebookLogin();
			}
		}
		
		/// <summary>
		/// Does nothing if there is no session. When online, it navigates to the logout page and
		/// then drops the session. When offline, facebookSession is kept. Errors from the session
		/// client, including a null client, are swallowed.
		/// </summary>
		public static void logout()
		{
			if(facebookSession == null)
			{
				return;
			}

			if(IsConnectedToInternet())
			{
				LaunchLogoutOnBrowser (GetLogoutURI());
				facebookSession = null;
			}

			try
			{
				facebookSessionClient.Logout ();
			}
			catch
			{
			}
		}
		
		/// <summary>
		/// Checks only that a session object exists, unlike FacebookSessionActive.
		/// </summary>
		public static bool isLoggedIn()
		{
			return facebookSession != null;
		}
		
		class Friend
		{
			public string id { get; set; }
			public string Name { get; set; }
			public Uri PictureUri { get; set; }
		}
		
		public static int getNumFacebookFriends()
		{
            return friends.Count();
		}
        
        /// <summary>
        /// Linear search that returns the friend's position in the list, or -1 if the id is not
        /// found.
        /// </summary>
        public static int getFriendIdx(String id)
		{
            for(int idx = 0; idx < friends.Count(); idx++)
			{
                if(friends.ElementAt(idx).id.CompareTo(id) == 0)
					return idx;
			}

			return -1;
		}
		
		/// <summary>
		/// Throws if the index is outside the loaded friend list.
		/// </summary>
		public static string getFacebookFriendId(int index)
		{
            return friends.ElementAt(index).id;
		}
		
		public static string getFacebookFriendName(int index)
		{
            return friends.ElementAt(index).Name;
		}

        /// <summary>
        /// Only the first friend with a matching id is downloaded. A failed download clears
        /// facebookSession and sends no notification. No match sends nothing.
        /// </summary>
        public async static void getFacebookFriendPicDataAsync(string facebookId)
		{
			foreach (Friend f in friends)
			{
                if(f.id.CompareTo(facebookId) == 0)
				{
					byte[] picData = null;
			
					HttpClient pic = new HttpClient();
					try
					{
						picData = await pic.GetByteArrayAsync(f.PictureUri);
					}
					catch
					{
						facebookSession = null; //force to login again if we encounter a problem
						break;
					}
					
					if(listener != null)
					{
						listener.notifyImageReceived(picData, facebookId);
					}

					break;
				}
			}
		}
		
		/// <summary>
		/// Does nothing without a session. Otherwise it uses the client created by loginResponse.
		/// </summary>
		public static async void inviteFriends(string ids, string title, string message)
		{
			if (facebookSession != null)
			{
				dynamic postInfo = new ExpandoObject ();
				postInfo.app_id = Facebook.ApplicationId;
				postInfo.to = ids;
				postInfo.title = title;
				postInfo.message = message;

				await facebookClient.PostTaskAsync (postInfo);
			}
		}

		/// <summary>
		/// Message and title are URL-escaped. idDest, requestType and the redirect are inserted as
		/// given. The quoted data value, for example "requestType:ticket", is what
		/// getPendingRequestsWithUser later parses.
		/// </summary>
		public static string GetRequestUrl(String idDest, String title, String message, String requestType)
		{
			string uri = RequestBaseUrl + RequestAppUrl + ApplicationId;
			uri += "&redirect_uri=" + RequestRedirectBaseUrl;
			uri += "&message=" + Uri.EscapeDataString(message);
			uri += "&title=" + Uri.EscapeDataString(title);
			uri += "&data=\"requestType:" + requestType + "\"";
			uri += "&to=" + idDest;
			
			return uri;
		}
		
		/// <summary>
		/// Routes the result by request type. A type outside the three listed branches, such as
		/// energy_request, produces no notification.
		/// </summary>
		public static void RequestCallback(bool bSuccess, string idDest, string requestId, string requestType)
		{
			if(listener != null)
			{
				if(requestType.Equals ("ticket_request"))
					listener.notifyFacebookRequestTicket(idDest, requestId, bSuccess);
				else if(requestType.Equals ("energy"))
					listener.notifyFacebookSendEnergy(idDest, bSuccess);
				else if(requestType.Equals ("ticket"))
					listener.notifyFacebookSendTicket(idDest, bSuccess);
			}
		}
		
		/// <summary>
		/// Needs a session and a connection. The redirect prefix passed here is the address
		/// WebBrowser_Navigated treats as success.
		/// </summary>
		private static void sendRequest(String idDest, String title, String message, String requestType, string requestId)
		{
			if (facebookSession == null || !IsConnectedToInternet())
			{
				return;
			}
			
			string requestStr = GetRequestUrl(idDest, title, message, requestType);
			
			FacebookRequest newRequest = new FacebookRequest(new Uri(requestStr),
			                                                 RequestAppUrl,
			                                                 RequestRedirectBaseUrl + "/?request=",
			                                                 idDest,
			                                                 requestId,
			                                                 requestType);
			
			LaunchRequestOnBrowser(newRequest);
		}

		/// <summary>
		/// Each of these senders only fixes the request type. Only requestTicket passes a
		/// caller-supplied requestId.
		/// </summary>
		public static void requestEnergy(String idDest, String title, String message)
		{
			String requestType = "energy_request";
			sendRequest(idDest, title, message, requestType, "");
		}

		public static void requestTicket(String idDest, String title, String message, String requestId)
		{
			String requestType = "ticket_request";
			sendRequest(idDest, title, message, requestType, requestId);
		}
		
		public static void sendEnergy(String idDest, String title, String message)
		{
			String requestType = "energy";
			sendRequest(idDest, title, message, requestType, "");
		}
		
		public static void sendTicket(String idDest, String title, String message)
		{
			String requestType = "ticket";
			sendRequest(idDest, title, message, requestType, "");
		}
	}
}
