// Stand-in for the maker's CommonLibrary (not to be had): one file gzipped into another and back.
using System;
using System.IO;
using System.IO.Compression;
using CommonLibrary.Exceptions;

namespace CommonLibrary.Compression
{
    public static class Compression
    {
        public static Result ZipFile(string source, string target)
        {
            return Copy(source, target, output => new GZipStream(output, CompressionMode.Compress), input => input);
        }

        public static Result UnzipFile(string source, string target)
        {
            return Copy(source, target, output => output, input => new GZipStream(input, CompressionMode.Decompress));
        }

        private static Result Copy(string source, string target, Func<Stream, Stream> wrapOutput, Func<Stream, Stream> wrapInput)
        {
            try
            {
                using (var input = wrapInput(File.OpenRead(source)))
                using (var output = wrapOutput(File.Create(target)))
                    input.CopyTo(output);
                return Result.Ok();
            }
            catch (Exception ex)
            {
                return Result.Fail(ex.Message);
            }
        }
    }
}
