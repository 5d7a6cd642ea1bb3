// Stand-in for the Norvinix server: users in memory behind HTTP Basic authentication. Norvinix.exe <prefix> <login> <password>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Norvinix
{
    public class Program
    {
        private static void Main(string[] args)
        {
            var users = new List<Dictionary<string, object>>();
            var serializer = new JavaScriptSerializer();
            var listener = new HttpListener { AuthenticationSchemes = AuthenticationSchemes.Basic };
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine($"Norvinix stand-in listening on {args[0]}");

            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                var identity = context.User?.Identity as HttpListenerBasicIdentity;
                var path = request.Url.AbsolutePath.TrimEnd('/');
                object result = null;
                var user = request.HasEntityBody ? serializer.Deserialize<Dictionary<string, object>>(new StreamReader(request.InputStream).ReadToEnd()) : null;
                int index;

                if (identity?.Name != args[1] || identity.Password != args[2])
                {
                    context.Response.StatusCode = 401;
                }
                else if (request.HttpMethod == "GET" && path == "/api/users")
                {
                    result = users;
                }
                else if (request.HttpMethod == "POST" && path == "/api/users")
                {
                    user["id"] = users.Count + 1;
                    users.Add(user);
                    result = user;
                }
                else if (request.HttpMethod == "PUT" && (index = users.FindIndex(u => $"/api/users/{u["id"]}" == path)) >= 0)
                {
                    user["id"] = users[index]["id"];
                    users[index] = user;
                    result = user;
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                var body = Encoding.UTF8.GetBytes(result == null ? string.Empty : serializer.Serialize(result));
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
