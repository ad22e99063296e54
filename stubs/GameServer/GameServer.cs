// Stand-in of the game's API server: an HttpListener on 127.0.0.1, on a free port, over a table of beatmaps that its starter gives it.
//
// GET /beatmap/{id}/pp prices a play with this stand-in's own formula:
//     pp = basePp x (accuracy / 100)^5 x rate^2 x 0.95^misses, rounded to 2 decimals
// (accuracy in percent, default 100; rate default 1; misses default 0).
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Web;

namespace GameServer
{
    public record Beatmap(int Id, int SetId, string Checksum, string Status, double BasePp);

    public sealed class ApiServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<Beatmap> beatmaps;
        private readonly List<string> requests = new List<string>();

        public ApiServer(IEnumerable<Beatmap> beatmaps)
        {
            this.beatmaps = beatmaps.ToList();

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Url = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            _ = Task.Run(serve);
        }

        /// <summary>The root address, without a trailing slash.</summary>
        public string Url { get; }

        /// <summary>Every request's path and query, in order.</summary>
        public IReadOnlyList<string> Requests
        {
            get
            {
                lock (requests)
                    return requests.ToArray();
            }
        }

        public void Add(Beatmap beatmap)
        {
            lock (beatmaps)
                beatmaps.Add(beatmap);
        }

        private static double price(double basePp, double accuracy, double rate, int misses) =>
            Math.Round(basePp * Math.Pow(accuracy / 100, 5) * Math.Pow(rate, 2) * Math.Pow(0.95, misses), 2);

        public void Dispose()
        {
            listener.Close();
        }

        private async Task serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }

                try
                {
                    answer(context);
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                }

                context.Response.Close();
            }
        }

        /// <summary>
        /// Unlike the osu! API v2, which rejects requests without a bearer token, this stub checks
        /// no Authorization header, and its lookup answer carries only id, beatmapset_id and status
        /// instead of the full beatmap object.
        /// </summary>
        private void answer(HttpListenerContext context)
        {
            var url = context.Request.Url!;
            lock (requests)
                requests.Add(url.PathAndQuery);

            var query = HttpUtility.ParseQueryString(url.Query);
            string[] path = url.AbsolutePath.Trim('/').Split('/');
            Beatmap? beatmap;
            object body;

            if (path is ["beatmap", var id, "pp"] && (beatmap = find(b => b.Id.ToString(CultureInfo.InvariantCulture) == id)) != null)
            {
                double number(string name, double fallback) =>
                    double.TryParse(query[name], NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : fallback;
                body = new { pp = price(beatmap.BasePp, number("accuracy", 100), number("rate", 1), (int)number("misses", 0)) };
            }
            else if (path is ["api", "v2", "beatmaps", "lookup"] && (beatmap = find(b => b.Checksum == query["checksum"])) != null)
                body = new { id = beatmap.Id, beatmapset_id = beatmap.SetId, status = beatmap.Status };
            else if (path is ["api", "v2", "beatmaps", var lookupId] && (beatmap = find(b => b.Id.ToString(CultureInfo.InvariantCulture) == lookupId)) != null)
                body = new { status = beatmap.Status };
            else
            {
                context.Response.StatusCode = 404;
                return;
            }

            byte[] json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(json);
        }

        private Beatmap? find(Func<Beatmap, bool> match)
        {
            lock (beatmaps)
                return beatmaps.FirstOrDefault(match);
        }
    }
}
