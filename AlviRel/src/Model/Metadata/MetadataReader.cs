/*
 * Abstract hook for reading audio tags and preview artwork and for resizing images. MetadataStore
 * reaches the implementation only through the static Instance, which has to be assigned before the
 * store first misses its cache.
 */
using System;
using AlviRel.Data.Model;
using Xamarin.Forms;
namespace AlviRel.Model.Metadata {
    public abstract class MetadataReader {
        public static MetadataReader Instance { get; set; }
        public abstract AudioFileMetadata ReadAudioMetadata(string path);
        public abstract AudioFileMetadata ReadAudioMetadata(Uri uri);
        public abstract byte[] ReadPreviewImageData(string path);
        public abstract byte[] ReadPreviewImageData(Uri uri);
        public abstract bool ResizeImage(string inPath, string outPath, int maximumDimension);
    }
}
