/*
 * Fetches a release manifest and downloads the installer it names, checking the installer's size
 * and SHA-256 hash. The constructor builds one HttpClient with a ten-minute timeout and a version
 * user agent; the default handler does not follow redirects. It keeps PEM text from the argument
 * or an embedded resource in publicKey. CheckAsync reads the manifest within a 64 KiB limit and
 * passes its text to VerifyManifest to obtain an UpdateRelease. IsNewer compares that release with
 * a version, and DownloadAsync writes the package and returns its path. Dispose releases the
 * client, which is shared by both requests.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace QUAVARIO;

public sealed partial class UpdateService : IDisposable
{
    public const string ManifestUrl =
        "https://www.updates.example/download/quavario-update.json";
    /// <summary>
    /// Hard 500 MiB cap, applied on top of the size the manifest announces.
    /// </summary>
    const long MaxPackageSize = 500L * 1024 * 1024;
    readonly HttpClient client;
    readonly string publicKey;
    public UpdateService(
        HttpMessageHandler? handler = null,
        string? verificationKey = null
    )
    {
        // A handler passed by the caller keeps its own redirect setting. HttpClient disposes the
        // handler together with the client.
        client = new HttpClient(
            handler ?? new HttpClientHandler { AllowAutoRedirect = false }
        )
        {
            Timeout = TimeSpan.FromMinutes(10),
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"QUAVARIO/{AppVersion.Release}.{AppVersion.Build}"
        );
        publicKey = verificationKey ?? ReadResource("update-public.pem");
    }
    /// <summary>
    /// The name is looked up with the prefix "QUAVARIO.Assets.", and a missing resource throws.
    /// </summary>
    internal static string ReadResource(string name)
    {
        using Stream resource =
            typeof(UpdateService).Assembly.GetManifestResourceStream(
                "QUAVARIO.Assets." + name
            ) ?? throw new InvalidDataException("Update-Ressource fehlt.");
        using StreamReader reader = new(resource);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Only major and minor come from release.Version, and release.Build is the third part. The
    /// current build is clamped to 0 because an unset Version.Build is -1. For example, "2.3" with
    /// build 15 against 2.3.14 gives 2.3.15 &gt; 2.3.14, so the result is true.
    /// </summary>
    public static bool IsNewer(UpdateRelease release, Version current)
    {
        var candidate = Version.Parse(release.Version);
        return new Version(
            candidate.Major,
            candidate.Minor,
            release.Build
        ) >
            new Version(
                current.Major,
                current.Minor,
                Math.Max(0, current.Build)
            );
    }

    public async Task<UpdateRelease> CheckAsync(
        CancellationToken token
    )
    {
        // The manifest request gets a 20-second limit of its own, separate from the client
        // timeout, and still honours the caller's token.
        using var timeout =
            CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using var response = await client.GetAsync(
            ManifestUrl,
            HttpCompletionOption.ResponseHeadersRead,
            timeout.Token
        );
        response.EnsureSuccessStatusCode();
        // A declared length is rejected early. Without a header the comparison is false, and only
        // the counted read below enforces the limit.
        if (
            response.Content.Headers.ContentLength > 64 * 1024
        )
            throw new InvalidDataException(
                "Updateinformation ist zu groß."
            );
        using var stream = await response.Content
            .ReadAsStreamAsync(timeout.Token);
        using MemoryStream buffer = new();
        var bytes = new byte[4096];
        int count;
        while (
            (count = await stream.ReadAsync(
                bytes,
                timeout.Token
            )) > 0
        )
        {
            // The limit is counted on the bytes actually read, so a wrong or missing header cannot
            // get past it.
            if (buffer.Length + count > 64 * 1024)
                throw new InvalidDataException(
                    "Updateinformation ist zu groß."
                );
            await buffer.WriteAsync(
                bytes.AsMemory(0, count),
                timeout.Token
            );
        }
        return VerifyManifest(
            System.Text.Encoding.UTF8.GetString(
                buffer.ToArray()
            )
        );
    }

    public async Task<string> DownloadAsync(
        UpdateRelease release,
        string folder,
        IProgress<int>? progress,
        CancellationToken token
    )
    {
        Directory.CreateDirectory(folder);
        // The file name is fixed, and FileMode.CreateNew throws if a file is already there. In
        // that case created is still false, so the existing file is not deleted.
        var path = Path.Combine(folder, "QUAVARIO-Update.msi");
        var created = false;
        try
        {
            using var response = await client.GetAsync(
                release.Url,
                HttpCompletionOption.ResponseHeadersRead,
                token
            );
            response.EnsureSuccessStatusCode();
            // A declared length must equal the announced size exactly.
            if (
                response.Content.Headers.ContentLength is { } length &&
                length != release.Size
            )
                throw new InvalidDataException(
                    "Die Updategröße stimmt nicht."
                );
            using var input = await response.Content
                .ReadAsStreamAsync(token);
            using var hash = IncrementalHash.CreateHash(
                HashAlgorithmName.SHA256
            );
            using var file = new FileStream(
                path,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                81920,
                true
            );
            // Set only once this call has created the file, so the catch block deletes nothing
            // else.
            created = true;
            long total = 0;
            var bytes = new byte[81920];
            int count;
            while (
                (count = await input.ReadAsync(bytes, token)) > 0
            )
            {
                total += count;
                // Reading stops as soon as the running total passes either limit, before the
                // excess is written.
                if (
                    total > release.Size ||
                    total > MaxPackageSize
                )
                    throw new InvalidDataException(
                        "Das Update ist größer als angekündigt."
                    );
                hash.AppendData(bytes, 0, count);
                await file.WriteAsync(
                    bytes.AsMemory(0, count),
                    token
                );
                // Whole percent of the announced size; for example, 50 MB of 200 MB reports 25.
                progress?.Report((int)(total * 100L / release.Size));
            }
            // Convert.ToHexString gives uppercase hex, so the manifest hash is compared without
            // regard to case.
            if (
                total != release.Size ||
                !Convert.ToHexString(hash.GetHashAndReset())
                    .Equals(
                        release.Sha256,
                        StringComparison.OrdinalIgnoreCase
                    )
            )
                throw new InvalidDataException(
                    "Die Prüfsumme des Updates stimmt nicht. Es wird nicht installiert."
                );
            return path;
        }
        catch
        {
            // On any failure, cancellation included, the partial file is removed and the exception
            // is rethrown.
            if (created)
                File.Delete(path);
            throw;
        }
    }

    public void Dispose() => client.Dispose();
}
