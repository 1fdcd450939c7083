// Stand-in for the maker's CommonLibrary (not to be had): reachability contract and file download.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace CommonLibrary.Network
{
    public abstract class Reachability
    {
        public abstract bool IsHostReachable(string url);

        public abstract Task<bool> IsHostReachableAsync(string url);
    }

    public static class NetworkHelper
    {
        /// <summary>
        /// Streams the URL into the file, reporting (total, read) bytes after each chunk; a timeout of -1
        /// keeps the default. Cancellation throws OperationCanceledException.
        /// </summary>
        public static void DownloadFile(string url, string path, CancellationToken cancellationToken, Action<double, double> progress, int timeout)
        {
            var request = WebRequest.Create(url);
            if (timeout != -1)
                request.Timeout = timeout;

            using (var response = request.GetResponse())
            using (var input = response.GetResponseStream())
            using (var output = File.Create(path))
            {
                var buffer = new byte[16384];
                long read = 0;
                int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, count);
                    read += count;
                    progress?.Invoke(response.ContentLength, read);
                }
            }
        }
    }
}
