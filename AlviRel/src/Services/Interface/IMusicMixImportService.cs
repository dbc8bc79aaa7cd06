/*
 * Contract for importing mixes from a Uri, with a mix directory path and download state. By
 * default an import opens the mixes afterwards, shows UI and passes a zero validity timestamp.
 */
using System.Threading.Tasks;

namespace AlviRel.Services.Interface;

public interface IMusicMixImportService
{
    public string MixDirectoryPath { get; }

    Task<bool> ImportAsync(System.Uri uri, bool openMixesAfterImport = true, string importName = null, bool showUi = true,
        long validUntilTimestamp = 0);

    bool IsDownloading { get; }

    Task DownloadAndImportAsync(System.Uri uri);
}
