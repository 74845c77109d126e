// Stand-in for the geocoding service (locations by address) that Email_Owner_Change calls: a small HTTP
// service on 127.0.0.1 that answers GET <Address>?countryRegion=&adminDistrict=&locality=&postalCode=&addressLine=&o=json&key=
// in the JSON shape that LocationQueryResponse reads, from places.csv beside it.
// The rule: a key other than the one that the service was started with gets InvalidCredentials and no
// resource sets. Else a place whose postal code and city both match gives confidence High; else a place
// whose city matches gives Medium; else the country's own row (no city) gives Low; else estimatedTotal is 0.
// Text is compared trimmed and without regard to case.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Stubs
{
    public sealed class GeocodingService : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly string _key;
        readonly string[][] _places;

        public string Address { get; }

        public GeocodingService(string key)
        {
            _key = key;
            _places = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "places.csv")).Skip(1).Select(l => l.Split(',')).ToArray();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Address = $"http://127.0.0.1:{port}/REST/v1/Locations";
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                var query = context.Request.QueryString;
                byte[] body = Encoding.UTF8.GetBytes(Answer(query["key"], query["countryRegion"], query["locality"], query["postalCode"]));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        string Answer(string key, string country, string city, string postalCode)
        {
            if (key != _key)
                return JsonSerializer.Serialize(new { authenticationResultCode = "InvalidCredentials", resourceSets = new object[0] });
            bool Same(string a, string b) => !string.IsNullOrWhiteSpace(b) && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
            var (place, confidence) =
                _places.Where(p => Same(p[3], postalCode) && Same(p[2], city)).Select(p => (p, "High"))
                .Concat(_places.Where(p => Same(p[2], city)).Select(p => (p, "Medium")))
                .Concat(_places.Where(p => p[2] == "" && Same(p[0], country)).Select(p => (p, "Low")))
                .FirstOrDefault();
            var resources = place == null ? new object[0] : new object[]
            {
                new { __type = "Location", point = new { type = "Point", coordinates = new[] { double.Parse(place[4], System.Globalization.CultureInfo.InvariantCulture), double.Parse(place[5], System.Globalization.CultureInfo.InvariantCulture) } }, confidence }
            };
            return JsonSerializer.Serialize(new { authenticationResultCode = "ValidCredentials", resourceSets = new[] { new { estimatedTotal = resources.Length, resources } } });
        }

        public void Dispose() => _listener.Close();
    }
}
