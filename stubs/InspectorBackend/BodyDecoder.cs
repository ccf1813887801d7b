// Stand-in for the inspector host's backend: undoes transfer and content encodings of an HTTP body.
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Fiddler.InspectorHost.Contracts;

namespace InspectorBackend;

internal static class BodyDecoder
{
    public static DecodeHttpBodyResponse Decode(DecodeHttpBodyRequest request)
    {
        var response = new DecodeHttpBodyResponse { RequestId = request.RequestId };
        try
        {
            byte[] body = request.Body;
            if (Codings(request.TransferEncoding).Contains("chunked"))
            {
                body = Dechunk(body);
            }
            foreach (string coding in Codings(request.ContentEncoding).Reverse())
            {
                body = coding switch
                {
                    "identity" or "none" => body,
                    "gzip" or "x-gzip" => Inflate(new GZipStream(new MemoryStream(body), CompressionMode.Decompress)),
                    "deflate" => Inflate(new ZLibStream(new MemoryStream(body), CompressionMode.Decompress)),
                    "br" => Inflate(new BrotliStream(new MemoryStream(body), CompressionMode.Decompress)),
                    _ => throw new InvalidDataException($"Unsupported content encoding '{coding}'.")
                };
            }
            if (body.Length > IpcProtocol.MaxInspectorBodySizeBytes)
            {
                response.Truncated = true;
            }
            else
            {
                response.Body = body;
            }
        }
        catch (Exception e) when (e is InvalidDataException || e is FormatException || e is IOException)
        {
            response.Error = e.Message;
        }
        return response;
    }

    private static string[] Codings(string header)
    {
        return header.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(coding => coding.ToLowerInvariant())
            .ToArray();
    }

    /// <summary>
    /// Reads one byte past the limit, so a larger result is seen without inflating all of it.
    /// </summary>
    private static byte[] Inflate(Stream decompressor)
    {
        using (decompressor)
        {
            var output = new MemoryStream();
            var buffer = new byte[81920];
            int read;
            while (output.Length <= IpcProtocol.MaxInspectorBodySizeBytes && (read = decompressor.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }
    }

    private static byte[] Dechunk(byte[] body)
    {
        var output = new MemoryStream();
        int position = 0;
        while (true)
        {
            int lineEnd = IndexOfCrlf(body, position);
            string sizeText = Encoding.ASCII.GetString(body, position, lineEnd - position).Split(';')[0].Trim();
            int size = int.Parse(sizeText, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            position = lineEnd + 2;
            if (size == 0)
            {
                return output.ToArray();
            }
            if (size < 0 || position + size + 2 > body.Length || body[position + size] != '\r' || body[position + size + 1] != '\n')
            {
                throw new InvalidDataException("The chunked body is corrupt.");
            }
            output.Write(body, position, size);
            position += size + 2;
        }
    }

    private static int IndexOfCrlf(byte[] body, int start)
    {
        for (int i = start; i + 1 < body.Length; i++)
        {
            if (body[i] == '\r' && body[i + 1] == '\n')
            {
                return i;
            }
        }
        throw new InvalidDataException("The chunked body is corrupt.");
    }
}
