/*
 * Tests for license import and verification with an RSA key generated on each run. Sign builds a
 * token the same way the product does: it serializes the payload, signs LicenseToken.SignedBytes
 * with SHA-256 and PKCS#1 padding, and wraps the result in the envelope. Verify is given the test
 * key's public PEM so these tokens can pass, while Import checks against its own keys and must
 * report BadSignature.
 */
using System.Security.Cryptography;
using MeldeRen.Core.Licensing;

namespace MeldeRen.Tests;

public class LicenseTests
{
    // Clave propia del test: las claves del producto no aceptan nada de lo que se firma aquí.
    static readonly RSA TestKey = RSA.Create(2048);

    static string Sign(LicensePayload p)
    {
        var json = LicenseToken.SerializePayload(p);
        var sig = TestKey.SignData(LicenseToken.SignedBytes(json), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return LicenseToken.BuildEnvelope(json, sig);
    }

    static LicensePayload Payload() => new() { Product = LicenseToken.Product, Serial = "S", Name = "N", Email = "e", Tier = "pro", IssuedUtc = "2026-01-01T00:00:00Z" };

    [Fact]
    public void Import_RefusesMissingMalformedAndWronglySigned_LeavingStoredFile()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "license.dat");
        // The existing file must still hold "previo" after all three refused imports.
        File.WriteAllText(path, "previo\n");

        Assert.Equal(LicenseStatus.Missing, LicenseStore.Import("  ", path).Status);
        Assert.Equal(LicenseStatus.Malformed, LicenseStore.Import("MDLIC1\nno-base64!\nxx", path).Status);
        var signedElsewhere = LicenseStore.Import(Sign(Payload()), path);
        Assert.Equal(LicenseStatus.BadSignature, signedElsewhere.Status);
        Assert.False(signedElsewhere.IsPro);
        Assert.Equal("previo\n", File.ReadAllText(path));
    }

    [Fact]
    public void Verify_ProductExpiryAndMachineRules()
    {
        var keys = new[] { "", TestKey.ExportSubjectPublicKeyInfoPem() };
        var now = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);

        var ok = LicenseVerifier.Verify(Sign(Payload()), [], now, keys);
        Assert.Equal(LicenseStatus.Valid, ok.Status);

        var p = Payload(); p.Product = "otro";
        Assert.Equal(LicenseStatus.Malformed, LicenseVerifier.Verify(Sign(p), [], now, keys).Status);

        p = Payload(); p.ExpiryUtc = "2026-05-01T00:00:00Z";
        Assert.Equal(LicenseStatus.Expired, LicenseVerifier.Verify(Sign(p), [], now, keys).Status);

        // There are three hardware ids and at least two must match. ["a:1","x:9"] matches one,
        // which is wrong machine. ["A:1","b:2"] matches two once case is ignored, which is valid.
        p = Payload(); p.Binding = new LicenseBinding { Hw = ["a:1", "b:2", "c:3"], HwMatchMin = 2 };
        Assert.Equal(LicenseStatus.WrongMachine, LicenseVerifier.Verify(Sign(p), ["a:1", "x:9"], now, keys).Status);
        Assert.Equal(LicenseStatus.Valid, LicenseVerifier.Verify(Sign(p), ["A:1", "b:2"], now, keys).Status);
    }
}
