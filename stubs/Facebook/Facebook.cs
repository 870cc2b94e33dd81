// Stand-in for the Facebook SDK (namespaces Facebook and Facebook.Client) and its Graph service, a
// sign-in service that is not rebuilt. FacebookClient answers from FacebookClient.Graph, which its
// caller fills: a Graph path ("me", "me/friends", a request's id) to the JSON found there, and
// "apprequest", the list of app requests that an "fql" query selects from. A post adds an object
// to the graph and a delete removes one; an unknown path fails as the service does.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Facebook
{
    public sealed class FacebookApiException : Exception
    {
        public FacebookApiException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A JSON object; `dynamic` reads its members by name.
    /// </summary>
    public sealed class JsonObject : Dictionary<string, object>, IDynamicMetaObjectProvider
    {
        public DynamicMetaObject GetMetaObject(Expression parameter)
        {
            return new MemberReader(parameter, this);
        }

        private sealed class MemberReader : DynamicMetaObject
        {
            public MemberReader(Expression expression, JsonObject value) : base(expression, BindingRestrictions.Empty, value)
            {
            }

            public override DynamicMetaObject BindGetMember(GetMemberBinder binder)
            {
                return new DynamicMetaObject(
                    Expression.Property(Expression.Convert(Expression, typeof(JsonObject)), "Item", Expression.Constant(binder.Name)),
                    BindingRestrictions.GetTypeRestriction(Expression, typeof(JsonObject)));
            }
        }
    }

    public sealed class JsonArray : List<object>
    {
    }

    public sealed class FacebookClient
    {
        public static readonly Dictionary<string, string> Graph = new Dictionary<string, string>();
        private static int lastId = 1000;

        private readonly string accessToken;

        public FacebookClient(string accessToken)
        {
            this.accessToken = accessToken;
        }

        public Task<object> GetTaskAsync(string path)
        {
            return GetTaskAsync(path, null);
        }

        /// <summary>
        /// "fql" answers {"data":[..]}: the app requests between the user ("me") and the ids quoted
        /// in the query's IN lists.
        /// </summary>
        public Task<object> GetTaskAsync(string path, object parameters)
        {
            if (path != "fql")
            {
                return Task.FromResult(Read(path));
            }
            HashSet<string> ids = new HashSet<string>();
            foreach (Match list in Regex.Matches((string)((IDictionary<string, object>)parameters)["q"], "IN \\(([^)]*)\\)"))
            {
                foreach (Match id in Regex.Matches(list.Groups[1].Value, "\"([^\"]*)\""))
                {
                    ids.Add(id.Groups[1].Value);
                }
            }
            string me = (string)((JsonObject)Read("me"))["id"];
            JsonArray rows = new JsonArray();
            foreach (JsonObject row in (JsonArray)Read("apprequest"))
            {
                string recipient = row["recipient_uid"].ToString();
                string sender = row["sender_uid"].ToString();
                if ((ids.Contains(recipient) && sender == me) || (ids.Contains(sender) && recipient == me))
                {
                    rows.Add(row);
                }
            }
            JsonObject answer = new JsonObject();
            answer.Add("data", rows);
            return Task.FromResult<object>(answer);
        }

        /// <summary>
        /// Adds the posted object to the graph under a new id, which it answers.
        /// </summary>
        public Task<object> PostTaskAsync(object parameters)
        {
            JsonObject answer = new JsonObject();
            lock (Graph)
            {
                string id = "" + ++lastId;
                Graph[id] = JsonConvert.SerializeObject(parameters);
                answer.Add("id", id);
            }
            return Task.FromResult<object>(answer);
        }

        /// <summary>
        /// Removes the object at the path; a request's id removes that app request.
        /// </summary>
        public Task<object> DeleteTaskAsync(string path)
        {
            Read(path);
            lock (Graph)
            {
                Graph.Remove(path);
                string requests;
                if (Graph.TryGetValue("apprequest", out requests))
                {
                    JArray list = JArray.Parse(requests);
                    list.Where(request => (string)request["request_id"] == path).ToList().ForEach(request => request.Remove());
                    Graph["apprequest"] = list.ToString();
                }
            }
            return Task.FromResult<object>(true);
        }

        /// <summary>
        /// The JSON at the path, or the app request whose id the path is.
        /// </summary>
        private object Read(string path)
        {
            if (string.IsNullOrEmpty(accessToken))
            {
                throw new FacebookApiException("(OAuthException) An active access token must be used");
            }
            string json;
            string requests;
            lock (Graph)
            {
                path = path.TrimStart('/');
                if (Graph.TryGetValue(path, out json))
                {
                    return ToJson(JToken.Parse(json));
                }
                if (Graph.TryGetValue("apprequest", out requests))
                {
                    foreach (JToken request in JArray.Parse(requests))
                    {
                        if ((string)request["request_id"] == path)
                        {
                            return ToJson(request);
                        }
                    }
                }
            }
            throw new FacebookApiException("(GraphMethodException) Unsupported get request: " + path);
        }

        private static object ToJson(JToken token)
        {
            if (token is JObject)
            {
                JsonObject jsonObject = new JsonObject();
                foreach (JProperty property in ((JObject)token).Properties())
                {
                    jsonObject.Add(property.Name, ToJson(property.Value));
                }
                return jsonObject;
            }
            if (token is JArray)
            {
                JsonArray jsonArray = new JsonArray();
                foreach (JToken item in token)
                {
                    jsonArray.Add(ToJson(item));
                }
                return jsonArray;
            }
            return ((JValue)token).Value;
        }
    }

    public sealed class FacebookSession
    {
        public string AccessToken { get; set; }
        public DateTime Expires { get; set; }
        public string FacebookId { get; set; }
    }
}

namespace Facebook.Client
{
    /// <summary>
    /// Keeps no session of its own: Facebook.cs holds the session it reads from the sign-in redirect.
    /// </summary>
    public sealed class FacebookSessionClient
    {
        public FacebookSessionClient(string appId)
        {
        }

        public void Logout()
        {
        }
    }
}
