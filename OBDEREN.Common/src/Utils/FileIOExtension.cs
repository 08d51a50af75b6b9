/*
 * Compresses and decompresses single files with GZip, builds relative or non-colliding file paths,
 * and opens a file as a StreamReader that is gunzipped on the fly when the file starts with the
 * GZip signature. FileReadTxtOrGzipToTxt checks the first bytes against the header constants. It
 * then either passes the stream to DecompressFileRead or wraps it unchanged. AdjustPathIf uses
 * IsFileLocked from StringExtension to decide whether an existing path can be reused. The
 * StreamReaders returned here own their underlying streams, and the caller has to dispose them.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace OBDEREN.Common.Utils {
    /// <summary>
    ///     ZIP:{50,4B,03,04}
    ///     GZIP:{1F,8B}
    /// </summary>
    public static class FileIOExtension {
        #region Headers

        /// <summary>
        /// Compared with the first four bytes as read by BitConverter.ToInt32, which follows host
        /// byte order.
        /// </summary>
        private const int ZIP_LEAD_BYTES = 0x04034b50;
        /// <summary>
        /// Compared with the first two bytes as read by BitConverter.ToUInt16.
        /// </summary>
        private const ushort GZIP_LEAD_BYTES = 0x8b1f;

        #endregion

        #region Archive

        /// <summary>
        /// File.Create overwrites dstFile. The nested usings dispose the GZipStream before the
        /// destination FileStream, so the GZip trailer is written before that file is closed.
        /// </summary>
        public static void CompressFile(this string srcFile, string dstFile) {
            var fileToBeCompressed = new FileInfo(srcFile);
            using (var originalFileStream = fileToBeCompressed.OpenRead()) {
                using (var compressedFileStream = File.Create(dstFile)) {
                    using (var compressionStream = new GZipStream(compressedFileStream,
                        CompressionMode.Compress)) {
                        originalFileStream.CopyTo(compressionStream);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the decompressed data next to the source, under the source path with its last
        /// extension removed. For example, "log.txt.gz" becomes "log.txt".
        /// </summary>
        public static void DecompressFile(this string srcFile) {
            var fileToDecompress = new FileInfo(srcFile);
            using (var originalFileStream = fileToDecompress.OpenRead()) {
                string currentFileName = fileToDecompress.FullName;
                // Removes as many trailing characters as Extension has, and that count includes
                // the leading dot.
                string newFileName = currentFileName.Remove(currentFileName.Length - fileToDecompress.Extension.Length);

                using (var decompressedFileStream = File.Create(newFileName)) {
                    using (var decompressionStream = new GZipStream(originalFileStream,
                        CompressionMode.Decompress)) {
                        decompressionStream.CopyTo(decompressedFileStream);
                    }
                }
            }
        }

        #endregion

        #region File Paths

        /// <summary>
        ///     Create relative path from a referencepath
        /// </summary>
        /// <param name="filePath">full path to some file</param>
        /// <param name="referencePath">reference path - folder path</param>
        /// <returns></returns>
        public static string MakeRelative(this string filePath, string referencePath) {
            // Blank inputs and paths of files that do not exist come back unchanged, so the result
            // is not guaranteed to be relative.
            if (string.IsNullOrWhiteSpace(referencePath) || string.IsNullOrWhiteSpace(filePath))
                return filePath;

            if (!File.Exists(filePath))
                return filePath;

            var fileUri = new System.Uri(filePath);
            // Forces exactly one trailing separator so that Uri treats the reference as a
            // directory. Without it, "C:\data" as reference and "C:\data\a\b.txt" would resolve
            // against "C:\" and give "data/a/b.txt" instead of "a/b.txt".
            referencePath = referencePath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            var refrenceUri = new System.Uri(referencePath);

            // MakeRelativeUri returns escaped text with forward slashes. Unescaping turns
            // sequences such as "%20" back into spaces, and Replace converts the slashes to the
            // platform separator.
            return System.Uri.UnescapeDataString(refrenceUri.MakeRelativeUri(fileUri).ToString())
                .Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        ///     appends some number to filename so it doesn't exist, if it does
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="adjustIfExists"></param>
        /// <param name="timeoutMinutes"></param>
        /// <returns></returns>
        public static string AdjustPathIf(this string filePath, bool adjustIfExists = false, double timeoutMinutes = 2) {
            string adjusted = filePath;
            string dirName = Path.GetDirectoryName(filePath) ?? "";
            string fileNameNoExt = Path.GetFileNameWithoutExtension(filePath);
            string extension = Path.GetExtension(filePath);
            var i = 0;

            // TimeSpan.FromMinutes throws on NaN, so NaN falls back to the default of two minutes.
            if (double.IsNaN(timeoutMinutes))
                timeoutMinutes = 2;

            System.DateTime timeoutTime = System.DateTime.Now + System.TimeSpan.FromMinutes(timeoutMinutes);

            bool timedOut = false;
            // Retries while the candidate exists and either every existing file must be avoided
            // (adjustIfExists) or the file is locked. Candidates are built from the original name
            // as name_0.ext, name_1.ext and so on; they are not chained. After the deadline passes
            // one more candidate is tried, and if that one still collides the method returns null.
            while (File.Exists(adjusted) && (adjustIfExists || adjusted.IsFileLocked())) {
                if (timedOut)
                    return null;

                if (System.DateTime.Now > timeoutTime)
                    timedOut = true;
                // ReSharper disable once PossibleNullReferenceException
                adjusted = Path.Combine(dirName, $"{fileNameNoExt}_{i++}{extension}");
            }

            return adjusted;
        }

        #endregion

        #region File Stream Making

        /// <summary>
        ///     Reads txt or gzip files and returns file content
        ///     Doesn't lock txt file at OpenRead()
        /// </summary>
        /// <param name="srcFile"></param>
        /// <param name="toMem"></param>
        /// <returns></returns>
        public static StreamReader FileReadTxtOrGzipToTxt(this string srcFile, bool toMem) {
            // When toMem is true, the whole file is copied into a MemoryStream and the file is
            // closed straight away, so the file is not held open while the caller reads.
            var fileToDecompress = new FileInfo(srcFile);

            System.IO.FileStream fileStream = fileToDecompress.OpenRead();
            System.IO.Stream streamReader;
            if (toMem) {
                System.Console.WriteLine($"Copy {Path.GetFileName(srcFile)} to mem...");
                var memStream = new MemoryStream();
                fileStream.CopyTo(memStream);
                fileStream.Close();
                memStream.Position = 0;
                streamReader = memStream;
                System.Console.WriteLine("Done!");
            }
            else {
                streamReader = fileStream;
            }

            var readBytes = new byte[4];
            // Peeks up to four bytes and then rewinds so that the returned reader starts at byte
            // 0. The read count guards each signature check, because a shorter file leaves zeros
            // in the rest of the buffer.
            int read = streamReader.Read(readBytes, 0, 4);
            streamReader.Seek(0, SeekOrigin.Begin);

            int firstBytes = System.BitConverter.ToInt32(readBytes, 0);
            // A ZIP signature raises NotImplementedException. Only GZip is unpacked.
            if (read == 4 && firstBytes == ZIP_LEAD_BYTES)
                throw new System.NotImplementedException();

            var firstBits = System.BitConverter.ToUInt16(readBytes, 0);
            // The already-rewound stream is handed to the GZip reader, so decompression starts at
            // the signature.
            if (read >= 2 && firstBits == GZIP_LEAD_BYTES)
                return DecompressFileRead(streamReader);

            // not a known archive file. return raw file stream reader.
            return new StreamReader(streamReader);
        }

        /// <summary>
        /// Opens the file and returns a reader over its gunzipped text. Disposing the reader closes
        /// the file.
        /// </summary>
        public static StreamReader DecompressFileRead(this string srcFile) {
            var fileToDecompress = new FileInfo(srcFile);
            return DecompressFileRead(fileToDecompress.OpenRead());
        }

        /// <summary>
        /// Wraps any readable stream positioned at GZip data. The GZipStream is created without
        /// leaveOpen, so disposing the returned reader also closes inFile.
        /// </summary>
        public static StreamReader DecompressFileRead(this System.IO.Stream inFile) {
            var decompressionStream = new GZipStream(inFile,
                CompressionMode.Decompress);

            Debug.Assert(decompressionStream.CanRead);
            var sr = new StreamReader(decompressionStream);

            return sr;
        }

        #endregion
    }
}
