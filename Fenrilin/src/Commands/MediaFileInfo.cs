namespace Fenrilin.Commands;

/// <summary>
/// A file picked for sending, copied to TemporaryFilename; a temporary copy is deleted once it has
/// been uploaded.
/// </summary>
public record MediaFileInfo(string TemporaryFilename, string OriginalName, string ContentType, bool DeleteAfterUpload);
