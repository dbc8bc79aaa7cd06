/*
 * Reads audio tags and embedded cover art from local files on Android, and resizes images; the
 * assembly attribute registers it with the Xamarin.Forms dependency service. The string-path
 * overloads turn the path into a Uri and hand it to the Uri overloads. Those overloads only handle
 * file URIs and return null for anything else or on any exception, which is logged. Tags come from
 * TagLib, with the ID3v2 TBPM frame read by hand before the generic BPM value is used. Cover art
 * comes from MediaMetadataRetriever and is scaled to fit a 256-pixel square as PNG.
 */
using System;
using System.IO;
using System.Linq;
using TagLib.Id3v2;
using AlviRel.Data.Interface;
using AlviRel.Data.Model;
using AlviRel.Helpers;
using AlviRel.Model.Metadata;
using TagLib;
using Xamarin.Forms.Internals;

using Android.Graphics;
using Android.Media;

[assembly: Xamarin.Forms.Dependency(typeof(AlviRel.Droid.Model.AndroidMetadataReader))]
namespace AlviRel.Droid.Model
{
    public class AndroidMetadataReader : MetadataReader, IMetadataReader
    {
        public override AudioFileMetadata ReadAudioMetadata(string path)
        {
            return ReadAudioMetadata(UriAdditions.UriFromAbsolutePath(path));
        }

        public override AudioFileMetadata ReadAudioMetadata(Uri uri)
        {
            if (uri == null)
                return null;
            else
            {
                // URIs that are not file URIs are not read at all and fall through to the final
                // null.
                if (uri.IsFile)
                {
                    try
                    {
                        string path = uri.FullPath();

                        AudioFileMetadata metadata = null;
                        using (TagLib.File file = TagLib.File.Create(path))
                        {
                            int bpmNum = 0;
                            bool isBpmNumValid = false;

                            // Only an ID3v2 tag is checked for raw TBPM text, so a value such as
                            // "128.5" or "120 bpm" still gives a BPM from its leading digits.
                            if (file.GetTag(TagLib.TagTypes.Id3v2) is TagLib.Id3v2.Tag tag)
                            {
                                ByteVector bv = new ByteVector();
                                bv.Add("TBPM");
                                var bpm = tag.GetTextAsString(bv);

                                bpmNum = bpm != null ? this.ConvertStringToInt(bpm) : 0;
                                // The parsed number counts only when the text starts with a digit.
                                // With "abc", ConvertStringToInt logs a failure and returns 0,
                                // this stays false, and the generic BeatsPerMinute is used
                                // instead.
                                isBpmNumValid = bpm?.Length > 0 && char.IsDigit(bpm[0]);
                            }

                            // ContainedExplicitBPMValue is true when either source supplied a BPM,
                            // so a tag without BPM reports 0 with the flag false.
                            metadata = new AudioFileMetadata()
                            {
                                Title = file.Tag.Title,
                                TitleNo = (int)file.Tag.Track,
                                Album = file.Tag.Album,
                                Artist = file.Tag.FirstPerformer,
                                AlbumArtist = file.Tag.FirstAlbumArtist,
                                Composer = file.Tag.JoinedComposers,
                                BPM = (int)(isBpmNumValid ? (uint)bpmNum : file.Tag.BeatsPerMinute),
                                ContainedExplicitBPMValue = isBpmNumValid || file.Tag.BeatsPerMinute != 0,
                                Duration = file.Properties.Duration.TotalSeconds,
                                Genre = file.Tag.FirstGenre,
                                Info = file.Tag.Comment
                            };
                        }
                        return metadata;
                    }
                    catch (Exception e)
                    {
                        e.LogException();
                    }
                }
            }
            return null;
        }


        private int ConvertStringToInt(string s)
        {
            // TakeWhile keeps only the leading run of digits, so "128.5" becomes "128". An empty
            // run, or digits too many for an int, makes int.Parse throw; the exception is logged
            // and 0 is returned.
            var digits = new string(s.TakeWhile(char.IsDigit).ToArray());

            try
            {
                return int.Parse(digits);
            }
            catch (Exception ex)
            {
                ex.LogException();

                return 0;
            }
        }


        public override byte[] ReadPreviewImageData(string path)
        {
            return ReadPreviewImageData(UriAdditions.UriFromAbsolutePath(path));
        }

        public override byte[] ReadPreviewImageData(Uri uri)
        {
            if (uri == null)
                return null;
            else
            {
                if (uri.IsFile)
                {
                    try
                    {
                        MediaMetadataRetriever retriever = new MediaMetadataRetriever();
                        // Release runs in finally so the native retriever is freed even when
                        // SetDataSource throws on an unreadable file.
                        try
                        {
                            retriever.SetDataSource(uri.FullPath());

                            // A file without embedded art gives null here, and ResizedPreviewImage
                            // passes that null back.
                            byte[] data = retriever.GetEmbeddedPicture();

                            return this.ResizedPreviewImage(data);
                        }
                        finally
                        {
                            retriever.Release();
                        }
                    }
                    catch (Exception e)
                    {
                        e.LogException();
                    }
                }
            }
            return null;
        }

        public override bool ResizeImage(string inPath, string outPath, int maximumDimension)
        {
            try
            {
                var bytes = System.IO.File.ReadAllBytes(inPath);

                Bitmap bitmap = BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length);
                // Bytes that BitmapFactory cannot decode give a null bitmap, so the method falls
                // through and returns false.
                if (bitmap != null)
                {

                    //resize bitmap to iconsize
                    var w = (double)bitmap.Width;
                    var h = (double)bitmap.Height;
                    var ratio = w / h;

                    // The longer side is set to maximumDimension and the other side keeps the
                    // aspect ratio. With 800x400 and 200, ratio 2 gives 200x100; with 400x800,
                    // ratio 0.5 gives 100x200. Smaller images are enlarged as well.
                    int width = maximumDimension, height = (int)(maximumDimension / ratio);

                    if (ratio < 1)
                    {
                        width = (int)(maximumDimension * ratio);
                        height = maximumDimension;
                    }

                    var resizedBitmap = Bitmap.CreateScaledBitmap(bitmap, width, height, true);

                    using (MemoryStream ms = new MemoryStream())
                    {
                        // The format depends on ".png" appearing anywhere in the output path, in
                        // any case; every other path is written as JPEG at quality 100.
                        if (outPath.ToLowerInvariant().Contains(".png"))
                            resizedBitmap.Compress(Bitmap.CompressFormat.Png, 100, ms);
                        else
                            resizedBitmap.Compress(Bitmap.CompressFormat.Jpeg, 100, ms);

                        System.IO.File.WriteAllBytes(outPath, ms.ToArray());
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                ex.LogException();
            }

            return false;
        }

        private byte[] ResizedPreviewImage(byte[] data)
        {
            if (data == null)
                return null;

            else
            {
                int dimension = 256;

                Bitmap bitmap = BitmapFactory.DecodeByteArray(data, 0, data.Length);
                if (bitmap != null)
                {
                    //make bitmap fit in the square dimension, resize bitmap
                    var height = (double)bitmap.Height;
                    var width = (double)bitmap.Width;
                    var ratio = width / height;

                    // The same longest-side fit is used with a fixed 256. For example, 1024x512
                    // becomes 256x128 and 300x600 becomes 128x256.
                    var newBitmap = ratio >= 1 ? Bitmap.CreateScaledBitmap(bitmap, dimension, (int)(dimension / ratio), true) : Bitmap.CreateScaledBitmap(bitmap, (int)(dimension * ratio), dimension, true);

                    using (MemoryStream ms = new MemoryStream())
                    {
                        newBitmap.Compress(Bitmap.CompressFormat.Png, 100, ms);

                        return ms.ToArray();
                    }
                }
                // Reached only when the embedded picture bytes cannot be decoded into a bitmap.
                return null;
            }
        }
    }
}
