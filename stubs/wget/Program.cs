// Stand-in for wget: `wget --spider --tries=N --retry-connrefused "<url>"` asks the URL with one HEAD request, saves
// nothing, and tries again up to N times while the connection is refused. Exit code 0 when it answered with success.
using System;
using System.Net;
using System.Threading;

namespace Wget
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var tries = 20;
            var retryRefused = false;
            string url = null;
            foreach (var arg in args)
            {
                if (arg.StartsWith("--tries=")) tries = int.Parse(arg.Substring(8));
                else if (arg == "--retry-connrefused") retryRefused = true;
                else if (!arg.StartsWith("--")) url = arg;
            }
            if (url == null)
            {
                Console.Error.WriteLine("wget: missing URL");
                return 1;
            }
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "HEAD";
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        Console.Error.WriteLine("{0}: {1} {2}", url, (int)response.StatusCode, response.StatusDescription);
                        return 0;
                    }
                }
                catch (WebException e) when (e.Response is HttpWebResponse)
                {
                    Console.Error.WriteLine("{0}: {1}", url, e.Message);
                    return 8;
                }
                catch (WebException e)
                {
                    Console.Error.WriteLine("{0}: {1}", url, e.Message);
                    // Only a refused connection under --retry-connrefused is tried again here,
                    // after a fixed one-second pause; wget itself also retries other network
                    // failures such as timeouts, and by default waits longer between tries.
                    if (!retryRefused || e.Status != WebExceptionStatus.ConnectFailure || attempt >= tries) return 4;
                    Thread.Sleep(1000);
                }
            }
        }
    }
}
