// Stand-in for the patch service that RalvoviaVersionControlApi downloads from (its BaseUrl, which
// RALVOVIA_PATCHES_URL replaces). It makes each patch with the API's own CreatePatchAsync from a
// local git repository and serves it on a 127.0.0.1 prefix.
// Usage: PatchServer <git repository> <prefix, e.g. http://127.0.0.1:5080/Patches/>
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Ralvovia.VersionControl.Api;

namespace Ralvovia.VersionControl.PatchServer
{
    public sealed class PatchServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly DirectoryInfo repository;
        private readonly string patchDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public PatchServer(DirectoryInfo repository, string prefix)
        {
            this.repository = repository;
            listener.Prefixes.Add(prefix);
        }

        public static async Task Main(string[] args)
        {
            using var server = new PatchServer(new DirectoryInfo(args[0]), args[1]);
            Console.WriteLine($"Serving patches of {args[0]} on {args[1]}");
            await server.RunAsync();
        }

        public async Task RunAsync()
        {
            listener.Start();
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                await AnswerAsync(context);
            }
        }

        private async Task AnswerAsync(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            using var response = context.Response;
            using var api = new RalvoviaVersionControlApi(repository, null, null, "git");
            var result = await api.CreatePatchAsync(patchDirectory,
                query[RalvoviaVersionControlApi.FromVersionParameter] ?? "",
                query[RalvoviaVersionControlApi.ToVersionParameter] ?? "");
            if (!result.IsSuccessfull)
            {
                response.StatusCode = (int) HttpStatusCode.NotFound;
                var text = Encoding.UTF8.GetBytes(result.ToString());
                response.ContentLength64 = text.Length;
                await response.OutputStream.WriteAsync(text);
                return;
            }

            using (var patch = File.OpenRead(result.PatchFile))
            {
                response.ContentLength64 = patch.Length;
                await patch.CopyToAsync(response.OutputStream);
            }

            // CreatePatchAsync moves its result onto this name, so the next request for the pair
            // needs it gone.
            File.Delete(result.PatchFile);
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
