/*
 * Tests UpdateService against a locally generated RSA key and a fake HTTP handler, so no real
 * server or published key is involved. Manifest signs the newline-joined release fields with that
 * key, PublicPem hands the matching public key to the service in PEM form, and Service wires both
 * in. The tests cover signature and rule checks in VerifyManifest, version comparison in IsNewer,
 * and DownloadAsync keeping a file only when size and SHA-256 match the signed manifest.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QUAVARIO.Tests;

public class UpdateServiceTests
{
    /// <summary>
    /// One key for the whole class; every manifest below is signed with it and every service trusts
    /// its public half.
    /// </summary>
    static readonly RSACryptoServiceProvider Key = new(2048);
    static readonly byte[] Package = Encoding.ASCII.GetBytes("QUAVARIO-Paket");
    /// <summary>
    /// Upper-case hex SHA-256 without separators, the same form the manifest carries; the package
    /// is 14 bytes long.
    /// </summary>
    static readonly string PackageHash = BitConverter.ToString(SHA256.Create().ComputeHash(Package)).Replace("-", "");
    const string PackageUrl = "https://updates.example/QUAVARIO.msi";

    static byte[] Der(byte tag, params byte[][] parts)
    {
        var body = parts.SelectMany(part => part).ToArray();
        // DER length: short form below 128, otherwise 0x82 plus two big-endian bytes, enough for
        // the 257-byte modulus integer, encoded as 0x82 0x01 0x01.
        byte[] length = body.Length < 128 ? [(byte)body.Length] : [0x82, (byte)(body.Length >> 8), (byte)body.Length];
        return [tag, .. length, .. body];
    }

    static string PublicPem()
    {
        var key = Key.ExportParameters(false);
        // Assembles a SubjectPublicKeyInfo: an algorithm sequence of object identifier and NULL,
        // then a bit string with zero unused bits wrapping the modulus and exponent integers; the
        // extra 0 before the modulus keeps its top bit from reading as a negative sign.
        var info = Der(0x30, Der(0x30, Der(0x06, [0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01]), [0x05, 0x00]),
            Der(0x03, [0], Der(0x30, Der(0x02, [0, .. key.Modulus!]), Der(0x02, key.Exponent!))));
        return "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(info, Base64FormattingOptions.InsertLineBreaks) + "\n-----END PUBLIC KEY-----\n";
    }

    static string Manifest(string version = "1.0", int build = 8, string url = PackageUrl, long? size = null, string? sha256 = null, long? publishedSize = null)
    {
        size ??= Package.Length;
        sha256 ??= PackageHash;
        // The signature covers version, build, url, size and hash in this order; publishedSize
        // changes only the JSON size, giving a manifest whose content no longer matches its
        // signature.
        var signed = Encoding.UTF8.GetBytes($"{version}\n{build}\n{url}\n{size}\n{sha256}");
        var signature = Convert.ToBase64String(Key.SignData(signed, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        return JsonSerializer.Serialize(new { version, build, url, size = publishedSize ?? size, sha256, signature });
    }

    /// <summary>
    /// By default every request gets 404, enough for tests that only verify manifests.
    /// </summary>
    static UpdateService Service(Func<HttpRequestMessage, HttpResponseMessage>? answer = null) =>
        new(new ReplyHandler(answer ?? (_ => new HttpResponseMessage(HttpStatusCode.NotFound))), PublicPem());

    [Fact]
    public void ManifestSignedWithTheKeyIsAcceptedAndATamperedOneRefused()
    {
        using var service = Service();
        Assert.Equal(new UpdateRelease("1.0", 8, PackageUrl, Package.Length, PackageHash), service.VerifyManifest(Manifest()));
        // Size 999 is published while 14 was signed, so the signature check fails.
        var tampered = Assert.Throws<InvalidDataException>(() => service.VerifyManifest(Manifest(publishedSize: 999)));
        Assert.Contains("Signatur", tampered.Message);
    }

    [Theory]
    [InlineData("1.0", 8, "http://updates.example/QUAVARIO.msi", 14L, null, "HTTPS")]
    [InlineData("1.0", 8, PackageUrl, 0L, null, "Updategröße")]
    [InlineData("1.0", 8, PackageUrl, 500L * 1024 * 1024 + 1, null, "Updategröße")]
    [InlineData("1.0", 8, PackageUrl, 14L, "abc", "Prüfsumme")]
    [InlineData("1", 8, PackageUrl, 14L, null, "Versionsangabe")]
    public void SignedManifestBreakingARuleIsRefused(string version, int build, string url, long size, string? sha256, string reason)
    {
        using var service = Service();
        // Each case is validly signed, so the refusal comes from the rule named in reason: plain
        // HTTP, size 0 or above 500 MiB, a malformed hash, or a version without a minor part.
        Assert.Contains(reason, Assert.Throws<InvalidDataException>(() => service.VerifyManifest(Manifest(version, build, url, size, sha256))).Message);
    }

    [Fact]
    public async Task CheckFindsANewerBuildAndDownloadKeepsOnlyAVerifiedPackage()
    {
        var served = Package;
        var sized = true;
        // served and sized are captured by the handler, so later lines change what the package URL
        // returns without building a new service.
        using var service = Service(request => request.RequestUri!.AbsoluteUri switch
        {
            UpdateService.ManifestUrl => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Manifest()) },
            PackageUrl => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(served) { Headers = { ContentLength = sized ? served.Length : null } } },
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });
        var release = await service.CheckAsync(CancellationToken.None);
        // The build acts as the third version part: 1.0 build 8 is newer than 1.0.7 and 1.0 but
        // not 1.0.8.
        Assert.True(UpdateService.IsNewer(release, new Version(1, 0, 7)));
        Assert.False(UpdateService.IsNewer(release, new Version(1, 0, 8)));
        Assert.True(UpdateService.IsNewer(release, new Version(1, 0)));

        var folder = Path.Combine(Path.GetTempPath(), "quavario-update-" + Guid.NewGuid().ToString("N"));
        try
        {
            var path = await service.DownloadAsync(release, folder, null, CancellationToken.None);
            Assert.Equal(Package, File.ReadAllBytes(path));
            File.Delete(path);
            // Same 14-byte length as the real package, so only the hash comparison can reject it,
            // and no file may be left behind.
            served = Encoding.ASCII.GetBytes("QUAVARIO-Fake!");
            await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(release, folder, null, CancellationToken.None));
            Assert.Empty(Directory.GetFiles(folder));
            // Without a Content-Length the size is only noticed while writing.
            sized = false;
            // The release claims 4 bytes and no Content-Length is sent, so the excess is caught
            // while writing and the folder must still end up empty.
            var oversized = await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(release with { Size = 4 }, folder, null, CancellationToken.None));
            Assert.Contains("größer als angekündigt", oversized.Message);
            Assert.Empty(Directory.GetFiles(folder));
        }
        finally
        {
            // Removed recursively even when an assertion fails, since every download writes into
            // this folder.
            Directory.Delete(folder, true);
        }
    }
}
