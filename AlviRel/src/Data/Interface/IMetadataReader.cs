/*
 * Contract for reading audio metadata and preview image bytes from either a path or a Uri, and for
 * resizing an image file to a maximum dimension.
 */
using AlviRel.Data.Model;

namespace AlviRel.Data.Interface
{
    public interface IMetadataReader
    {
        AudioFileMetadata ReadAudioMetadata(string file);

        AudioFileMetadata ReadAudioMetadata(System.Uri file);

        byte[] ReadPreviewImageData(string file);

        byte[] ReadPreviewImageData(System.Uri file);

        bool ResizeImage(string inPath, string outPath, int maximumDimension);
    }
}
