// Stand-in for the two web services the plug-in calls: the plan generation service and the licence server.
// `Services.exe [prefix]` (default http://127.0.0.1:5080/) answers POST <prefix>generate/ and any request to <prefix>license/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Clipper2Lib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    public static class Server
    {
        // Room function and the program count that gives its number of rooms.
        static readonly (string Function, string Count)[] Counted =
        {
            ("Bed", "Beds"), ("Bath", "Baths"), ("WC", "WC"), ("Storage", "Storage"), ("Kitchen", "Kitchen"),
            ("WalkInCloset", "WalkInCloset"), ("FuseBox", "FuseBox"), ("Shaft", "Shaft"),
        };

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            Start(prefix);
            Console.WriteLine($"Serving {prefix}generate/ and {prefix}license/");
            Thread.Sleep(Timeout.Infinite);
        }

        // Serves on a background thread until the returned listener is closed.
        public static HttpListener Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        Serve(listener.GetContext());
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Serve(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath.TrimEnd('/');
            var status = 200;
            string body;
            if (path.EndsWith("/license"))
            {
                body = new JObject { ["ok"] = false, ["feedback"] = "No licence is active for this machine.", ["licenseType"] = 0 }.ToString(Formatting.None);
            }
            else if (path.EndsWith("/generate"))
            {
                try
                {
                    using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                    body = Generate(JObject.Parse(reader.ReadToEnd())).ToString(Formatting.None);
                }
                catch (Exception e)
                {
                    status = 400;
                    body = "Bad request: " + e.Message;
                }
            }
            else
            {
                status = 404;
                body = "Not found";
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = status == 200 ? "application/json" : "text/plain";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static JObject Generate(JObject request)
        {
            var input = request["Input"];
            var geometry = input["Geometry"];
            var boundary = new Path64(geometry["Boundary"]["Points"].Select(p => new Point64((long)p["X"], (long)p["Y"])));
            var program = input["Preferences"]["Program"];
            var functions = new List<string> { "Living" };
            foreach (var (function, count) in Counted)
            {
                functions.AddRange(Enumerable.Repeat(function, (int?)program[count] ?? 0));
            }
            var n = functions.Count;
            var shift = ((int?)input["Settings"]?["TryIndex"] ?? 0) % n;
            functions = functions.Skip(shift).Concat(functions.Take(shift)).ToList();

            // Each room takes 1/(rooms left) of the remaining bounding rectangle across its longer side.
            long x0 = boundary.Min(p => p.X), y0 = boundary.Min(p => p.Y), x1 = boundary.Max(p => p.X), y1 = boundary.Max(p => p.Y);
            var rooms = new List<(string Function, Path64 Outline)>();
            for (var i = 0; i < n; i++)
            {
                var (left, bottom, right, top) = (x0, y0, x1, y1);
                if (i < n - 1 && x1 - x0 >= y1 - y0)
                {
                    x0 = right = x0 + (long)Math.Round((x1 - x0) / (double)(n - i));
                }
                else if (i < n - 1)
                {
                    y0 = top = y0 + (long)Math.Round((y1 - y0) / (double)(n - i));
                }
                var rect = new Path64 { new Point64(left, bottom), new Point64(right, bottom), new Point64(right, top), new Point64(left, top) };
                rooms.AddRange(Clipper.Intersect(new Paths64 { rect }, new Paths64 { boundary }, FillRule.NonZero)
                    .Where(part => Clipper.Area(part) != 0)
                    .Select(part => (functions[i], part)));
            }

            if ((bool?)input["Settings"]?["Validate"] == true && rooms.Any(r => Math.Abs(Clipper.Area(r.Outline)) < 1e6))
            {
                return new JObject { ["ok"] = false, ["feedback"] = "The boundary is too small for the requested program: a room would be smaller than 1 m²." };
            }
            var roomsByFunction = new JObject();
            foreach (var group in rooms.GroupBy(r => r.Function))
            {
                roomsByFunction[group.Key] = new JArray(group.Select(r => new JObject
                {
                    ["Points"] = new JArray(r.Outline.Select(p => new JObject { ["X"] = p.X, ["Y"] = p.Y })),
                }));
            }
            var entrance = geometry["Entrance"];
            return new JObject
            {
                ["ok"] = true,
                ["feedback"] = "Successful",
                ["Rooms"] = roomsByFunction,
                ["Entrance"] = new JObject { ["X"] = (double)entrance["X"], ["Y"] = (double)entrance["Y"] },
            };
        }
    }
}
