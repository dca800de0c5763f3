namespace ZentaFen.Core;

/// <summary>One installer offered by an update: where to fetch it, its exact size and SHA-256.</summary>
public sealed record UpdateArtifact(string DownloadUrl, long Size, string Sha256);

public static class UpdateChecker
{
    /// <summary>
    /// Rejects an artifact the downloader cannot safely use: only an absolute https URL, a
    /// non-negative size and a 64-digit hex SHA-256 pass.
    /// </summary>
    public static void ValidateArtifact(UpdateArtifact artifact)
    {
        if (!Uri.TryCreate(artifact.DownloadUrl, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("Адрес обновления должен быть абсолютным https-адресом.");
        if (artifact.Size < 0)
            throw new InvalidDataException("Размер установщика указан неверно.");
        if (artifact.Sha256 is not { Length: 64 } || !artifact.Sha256.All(char.IsAsciiHexDigit))
            throw new InvalidDataException("Контрольная сумма установщика указана неверно.");
    }
}
